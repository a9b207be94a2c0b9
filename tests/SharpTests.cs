using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Stubs;
using Xunit;

namespace Tests
{
    public class SharpTests : IDisposable
    {
        readonly DriverTransport transport = new DriverTransport();
        readonly SharpPanel panel;
        readonly SOLNOTECSharp sharp = new SOLNOTECSharp();
        readonly SharpDisplay display;
        // Frames in the order sent; recorded after the panel has answered them.
        readonly ConcurrentQueue<string> sent = new ConcurrentQueue<string>();

        public SharpTests()
        {
            panel = new SharpPanel(transport.Receive);
            sharp.onSend = f => { transport.Send(f); sent.Enqueue(f); };
            transport.DataReceived += (s, e) => sharp.Received(e.Data);
            transport.Attach("1", panel.Input);
            transport.SetChannelId("1");
            display = sharp.display;
        }

        public void Dispose()
        {
            sharp.Dispose();
        }

        // Links (polling 0 = no polling, so no query races the test) and waits for the startup
        // exchange: the power query, and while on, the status refresh it triggers.
        void Start(bool on, int polling = 0)
        {
            panel.power = on;
            sharp.pollingSeconds = polling;
            sharp.Link();
            Assert.True(Wait.Until(() => sent.Contains(on ? "IAVD????\r" : "POWR????\r")));
        }

        [Fact]
        public void Power_OnOffToggle_SendPowrAndModelAndPanelFollow()
        {
            Start(false);
            Assert.False(display.isOn);
            display.power.onOn();
            Assert.True(Wait.Until(() => panel.power && sent.Last() == "POWR1   \r"));
            Assert.True(display.isOn);
            Assert.Equal(SOLNOTECDevicePowerState.On, display.power.state);
            display.power.onOff();
            Assert.True(Wait.Until(() => !panel.power && sent.Last() == "POWR0   \r"));
            Assert.Equal(SOLNOTECDevicePowerState.Off, display.power.state);
            display.power.onToggle();
            Assert.True(Wait.Until(() => panel.power && sent.Last() == "POWR1   \r"));
            Assert.True(display.isOn);
            display.power.onToggle();
            Assert.True(Wait.Until(() => !panel.power && sent.Last() == "POWR0   \r"));
            Assert.False(display.isOn);
        }

        [Theory]
        [InlineData(20, true, "VOLM21  \r", 21)]
        [InlineData(20, false, "VOLM19  \r", 19)]
        [InlineData(60, true, "VOLM60  \r", 60)]
        [InlineData(0, false, "VOLM0   \r", 0)]
        public void Volume_OneStep_FromReportedLevel_Clamped(int start, bool up, string frame, int level)
        {
            panel.volume = start;
            Start(true);
            (up ? display.audio.onRaise : display.audio.onLower)(SOLNOTECCommandFunction.Pulse);
            Assert.True(Wait.Until(() => sent.Last() == frame));
            Assert.Equal(level, panel.volume);
            Assert.Equal(level / 60.0, display.audio.relative, 6);
        }

        [Theory]
        [InlineData(0.5, "VOLM30  \r", 30)]
        [InlineData(0.51, "VOLM31  \r", 31)]
        [InlineData(1.5, "VOLM60  \r", 60)]
        public void Volume_SetRelative_SendsScaledClampedLevel(double relative, string frame, int level)
        {
            panel.muted = true;
            Start(true);
            display.audio.onSetRelative(relative);
            Assert.True(Wait.Until(() => sent.Last() == frame));
            Assert.Equal(level, panel.volume);
            Assert.Equal(level / 60.0, display.audio.relative, 6);
            Assert.False(display.audio.isMuted);
        }

        [Fact]
        public void Volume_Held_RepeatsEvery250ms_UntilReleased()
        {
            Start(true);
            var clock = Stopwatch.StartNew();
            display.audio.onLower(SOLNOTECCommandFunction.High);
            Assert.True(Wait.Until(() => panel.volume <= 16));
            // The press steps at once, then 250 ms a step: four steps take about 750 ms.
            Assert.InRange(clock.ElapsedMilliseconds, 600, 2000);
            display.audio.onLower(SOLNOTECCommandFunction.Low);
            Thread.Sleep(300);
            int steps = sent.Count(f => f.StartsWith("VOLM") && !f.Contains('?'));
            Thread.Sleep(600);
            Assert.Equal(steps, sent.Count(f => f.StartsWith("VOLM") && !f.Contains('?')));
            Assert.Equal(20 - steps, panel.volume);
            Assert.Equal(panel.volume / 60.0, display.audio.relative, 6);
        }

        [Fact]
        public void Mute_OnOffToggle_SendMute1_2_0()
        {
            Start(true);
            display.audio.onMute();
            Assert.True(Wait.Until(() => panel.muted && sent.Last() == "MUTE1   \r"));
            Assert.True(display.audio.isMuted);
            display.audio.onUnmute();
            Assert.True(Wait.Until(() => !panel.muted && sent.Last() == "MUTE2   \r"));
            Assert.False(display.audio.isMuted);
            display.audio.onToggleMute();
            Assert.True(Wait.Until(() => panel.muted && sent.Last() == "MUTE0   \r"));
            Assert.True(display.audio.isMuted);
        }

        [Theory]
        [InlineData("input3", "IAVD3   \r", 3)]
        [InlineData("tv", "ITVD0   \r", 0)]
        [InlineData("input10", null, 1)]
        [InlineData("audioOut", null, 1)]
        public void Route_SelectsInput_AndRecordsBothSinks(string source, string frame, int input)
        {
            Start(true);
            int before = sent.Count;
            display.media.onRoute(new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>
            {
                { SharpDisplay.cDisplay, new SOLNOTECMediaDeviceActiveRoute { Video = source, Audio = source } }
            });
            if (frame == null)
            {
                Thread.Sleep(200);
                Assert.Equal(before, sent.Count);
                source = "input1";
            }
            Assert.True(Wait.Until(() => panel.input == input && sent.Last() == (frame ?? "IAVD????\r")));
            var routes = display.media.activeRoutes;
            Assert.Equal(source, routes[SharpDisplay.cDisplay].Video);
            Assert.Equal(source, routes[SharpDisplay.cDisplay].Audio);
            Assert.Equal(source, routes[SharpDisplay.cAudioOut].Audio);
            Assert.Equal("", routes[SharpDisplay.cAudioOut].Video);
        }

        [Theory]
        [InlineData(false, 4, "input4")]
        [InlineData(true, 0, "tv")]
        public void Status_QueryReplies_UpdateModelAndValues(bool echo, int input, string route)
        {
            var said = new ConcurrentQueue<string>();
            sharp.onValue = (id, value) => said.Enqueue(id + "=" + value);
            panel.echo = echo;
            panel.volume = 33;
            panel.muted = true;
            panel.input = input;
            Start(true);
            Assert.Equal(route, display.media.activeRoutes[SharpDisplay.cDisplay].Video);
            Assert.True(display.isOn);
            Assert.Equal(33 / 60.0, display.audio.relative, 6);
            Assert.True(display.audio.isMuted);
            Assert.Equal("33", sharp.get("volm"));
            Assert.Equal(new[] { "POWR=1", "VOLM=33", "MUTE=1" }, said.Take(3));
            var values = sharp.values;
            Assert.Equal("1", values["POWR"]);
            Assert.Equal(input == 0 ? "" : input.ToString(), sharp.get("IAVD"));
        }

        [Fact]
        public void Link_BuildsNamedMedia_AndSendsStartup()
        {
            sharp.pollingSeconds = 0;
            sharp.Link(new[] { "Cable", " ", null, "Laptop" });
            Assert.True(Wait.Until(() => sent.Count == 2));
            Assert.Equal(new[] { "RSPW1   \r", "POWR????\r" }, sent);
            var nodes = display.media.nodes;
            Assert.Equal(new[] { "Cable", "HDMI 1", "HDMI 2", "Laptop", "HDMI 9" },
                new[] { "tv", "input1", "input2", "input3", "input9" }.Select(n => nodes[n].Name));
            Assert.Equal(12, nodes.Count);
            Assert.Equal("tv", display.media.availableRoutes[SharpDisplay.cDisplay].VideoSources[0]);
            sharp.Link();
            Assert.Equal("TV", display.media.nodes["tv"].Name);
        }

        [Fact]
        public void Link_RetriesStartupEvery5s_UntilPanelAnswers()
        {
            var clock = Stopwatch.StartNew();
            var unanswered = new ConcurrentQueue<string>();
            var lone = new SOLNOTECSharp { onSend = unanswered.Enqueue, pollingSeconds = 0 };
            try
            {
                Start(false);
                lone.Link();
                Assert.True(Wait.Until(() => unanswered.Count(f => f == "RSPW1   \r") == 2, 7000));
                Assert.InRange(clock.ElapsedMilliseconds, 4500, 6500);
                Thread.Sleep(300);
                Assert.Single(sent, "RSPW1   \r");
            }
            finally
            {
                lone.Dispose();
            }
        }

        [Fact]
        public void Polling_MissedPolls_WidenAndMarkUnavailable_ReplyRestores_DisposeStops()
        {
            var clock = Stopwatch.StartNew();
            var polls = new ConcurrentQueue<(string, long)>();
            sharp.onConsole = t => { if (t.StartsWith("SOLNOTECSharp.poll ")) polls.Enqueue((t, clock.ElapsedMilliseconds)); };
            Start(true, 1);
            Assert.True(display.isAvailable);
            panel.silent = true;
            Assert.True(Wait.Until(() => !display.isAvailable, 6000));
            var ticks = polls.ToList();
            int offline = ticks.FindIndex(p => p.Item1.EndsWith(" 2"));
            Assert.EndsWith(" 1", ticks[offline - 1].Item1);
            // The first missed poll doubles the 1 s interval.
            Assert.InRange(ticks[offline].Item2 - ticks[offline - 1].Item2, 1700, 2600);
            panel.silent = false;
            Assert.True(Wait.Until(() => display.isAvailable, 4000));
            // While on, a poll queries all status, not just power.
            Assert.True(sent.Count(f => f == "VOLM????\r") >= 2);
            sharp.Dispose();
            int count = sent.Count;
            Thread.Sleep(1000);
            Assert.Equal(count, sent.Count);
            Assert.False(sharp.command("POWR", "????"));
        }

        [Theory]
        [InlineData("POWR", "1", "POWR1   \r")]
        [InlineData("VOLM", "????", "VOLM????\r")]
        [InlineData("VOLM", "12345", "VOLM1234\r")]
        [InlineData("RSPW", null, "RSPW    \r")]
        public void Frame_PadsOrCutsValueToFour_AndEndsWithCR(string id, string value, string framed)
        {
            Assert.Equal(framed, SOLNOTECSharp.frame(id, value));
        }

        [Theory]
        [InlineData("25\r")]
        [InlineData("2|5\r")]
        [InlineData("\r\n2|5|\n")]
        [InlineData("VOLM?|???\r2|5\r")]
        public void Received_SplitsLines_AcrossDeliveries(string deliveries)
        {
            sharp.onSend = f => sent.Enqueue(f);
            sharp.command("VOLM", "????");
            Assert.True(Wait.Until(() => sent.Count == 1));
            foreach (string part in deliveries.Split('|')) sharp.Received(part);
            Assert.True(Wait.Until(() => sharp.get("VOLM") == "25"));
            Assert.Equal(25 / 60.0, display.audio.relative, 6);
        }

        // The echo of a set command comes back trimmed of its value's padding: it must be skipped,
        // not taken as the reply that lets the next frame go out.
        [Theory]
        [InlineData("POWR", "1")]
        [InlineData("VOLM", "30")]
        [InlineData("MUTE", "????")]
        public void Pairing_EchoIsSkipped_NextFrameWaitsForReply(string id, string value)
        {
            sharp.onSend = f => sent.Enqueue(f);
            sharp.command(id, value);
            sharp.command("VOLM", "????");
            Assert.True(Wait.Until(() => sent.Count == 1));
            sharp.Received(id + value + "\r");
            Thread.Sleep(200);
            Assert.Single(sent);
            sharp.Received("OK\r");
            Assert.True(Wait.Until(() => sent.Count == 2));
            sharp.Received("VOLM????\r25\r");
            Assert.True(Wait.Until(() => sharp.get("VOLM") == "25"));
        }

        [Fact]
        public void Polling_FailedDoublesUpToMaximum_SucceededRestoresPeriod()
        {
            var clock = Stopwatch.StartNew();
            var capped = new ConcurrentQueue<long>();
            var restored = new ConcurrentQueue<long>();
            using (var a = new SOLNOTECPolling { backoffMaximum = 2 })
            using (var b = new SOLNOTECPolling())
            {
                a.onTimedout = () => { capped.Enqueue(clock.ElapsedMilliseconds); a.Failed(); a.Failed(); };
                b.onTimedout = () => { restored.Enqueue(clock.ElapsedMilliseconds); b.Failed(); b.Succeeded(); };
                a.Start(1);
                b.Start(1);
                Assert.True(Wait.Until(() => capped.Count >= 2 && restored.Count >= 2, 4000));
            }
            long[] t = capped.ToArray(), r = restored.ToArray();
            Assert.InRange(t[0], 0, 300);
            // 1 s doubled twice, held at the 2 s maximum; a success returns to the 1 s period.
            Assert.InRange(t[1] - t[0], 1800, 2500);
            Assert.InRange(r[1] - r[0], 800, 1400);
        }
    }
}
