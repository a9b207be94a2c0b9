/*
 * Tests the serial display protocol class end to end against a simulated panel. The constructor
 * wires a loop: sharp.onSend sends each frame over a test transport to SharpPanel, the panel's
 * replies come back through DataReceived into Received, and the frame is then queued in sent.
 * display is the model the tests read and drive. Each test links with Start, triggers a capability
 * handler or a direct command, and waits for the frame and the panel state before checking the
 * model.
 */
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
            // The panel answers through transport.Receive, so its replies arrive on DataReceived
            // like real input.
            panel = new SharpPanel(transport.Receive);
            sharp.onSend = f => { transport.Send(f); sent.Enqueue(f); };
            transport.DataReceived += (s, e) => sharp.Received(e.Data);
            // Attaches the panel on channel "1" and selects that channel, so sent frames reach the
            // panel.
            transport.Attach("1", panel.Input);
            transport.SetChannelId("1");
            display = sharp.display;
        }

        public void Dispose()
        {
            // Disposing the protocol object ends all later sending, as the polling test checks.
            sharp.Dispose();
        }

        // Links (polling 0 = no polling, so no query races the test) and waits for the startup
        // exchange: the power query, and while on, the status refresh it triggers.
        void Start(bool on, int polling = 0)
        {
            panel.power = on;
            sharp.pollingSeconds = polling;
            sharp.Link();
            // The last startup frame is the input query while on and the power query while off.
            Assert.True(Wait.Until(() => sent.Contains(on ? "IAVD????\r" : "POWR????\r")));
        }

        [Fact]
        public void Power_OnOffToggle_SendPowrAndModelAndPanelFollow()
        {
            Start(false);
            Assert.False(display.isOn);
            // POWR frames carry 1 for on and 0 for off, padded to four characters and ended with
            // CR.
            display.power.onOn();
            Assert.True(Wait.Until(() => panel.power && sent.Last() == "POWR1   \r"));
            Assert.True(display.isOn);
            Assert.Equal(SOLNOTECDevicePowerState.On, display.power.state);
            display.power.onOff();
            Assert.True(Wait.Until(() => !panel.power && sent.Last() == "POWR0   \r"));
            Assert.Equal(SOLNOTECDevicePowerState.Off, display.power.state);
            // Toggle works from the current state: from off it sends POWR1, from on POWR0.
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
        public void Volume_OneStep_FromReportedLevel(int start, bool up, string frame, int level)
        {
            panel.volume = start;
            Start(true);
            (up ? display.audio.onRaise : display.audio.onLower)(SOLNOTECCommandFunction.Pulse);
            Assert.True(Wait.Until(() => sent.Last() == frame));
            Assert.Equal(level, panel.volume);
            // The relative level is the step over 60: 21 gives 0.35.
            Assert.Equal(level / 60.0, display.audio.relative, 6);
            // The panel did not follow: its next reply equals the stored one, and still republishes
            var published = new ConcurrentQueue<double>();
            sharp.onUpdate = d => published.Enqueue(display.audio.relative);
            panel.volume = start;
            sharp.queryAll();
            Assert.True(Wait.Until(() => published.Count > 0));
            // Relative returns to 20/60, about 0.333, following the panel's reply rather than the
            // level last sent.
            Assert.Equal(start / 60.0, published.Last(), 6);
        }

        [Fact]
        public void Volume_SetRelative_SendsScaledClampedLevel()
        {
            panel.muted = true;
            Start(true);
            // 1.5 scales by 60 to 90 and is clamped to the top level, 60.
            display.audio.onSetRelative(1.5);
            Assert.True(Wait.Until(() => sent.Last() == "VOLM60  \r"));
            Assert.Equal(60, panel.volume);
            Assert.Equal(1.0, display.audio.relative, 6);
            // After setting a level the model reports unmuted, though the panel was muted before.
            Assert.False(display.audio.isMuted);
        }

        [Fact]
        public void Volume_Held_RepeatsEvery250ms_UntilReleased()
        {
            Start(true);
            var clock = Stopwatch.StartNew();
            // High starts a held step: one at once, then one every 250 ms until Low.
            display.audio.onLower(SOLNOTECCommandFunction.High);
            Assert.True(Wait.Until(() => panel.volume <= 16));
            // The press steps at once, then 250 ms a step: four steps take at least 750 ms.
            Assert.True(clock.ElapsedMilliseconds >= 600);
            display.audio.onLower(SOLNOTECCommandFunction.Low);
            // Lets a step already under way finish before counting.
            Thread.Sleep(300);
            // Counts set frames only: queries carry "????" and are left out.
            int steps = sent.Count(f => f.StartsWith("VOLM") && !f.Contains('?'));
            Thread.Sleep(600);
            // No more steps in the next 600 ms, so the release stopped the repeat.
            Assert.Equal(steps, sent.Count(f => f.StartsWith("VOLM") && !f.Contains('?')));
            // Each step lowered the panel by one from its starting 20.
            Assert.Equal(20 - steps, panel.volume);
            Assert.Equal(panel.volume / 60.0, display.audio.relative, 6);
        }

        [Fact]
        public void Mute_OnOffToggle_SendMute1_2_0()
        {
            Start(true);
            // MUTE1 mutes, MUTE2 unmutes and MUTE0 toggles; the toggle from unmuted mutes again.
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
        public void Route_SelectsInput_AndRecordsBothSinks(string source, string frame, int input)
        {
            Start(true);
            // Routes one sink only; the model fills in the audio sink itself.
            display.media.onRoute(new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>
            {
                { SharpDisplay.cDisplay, new SOLNOTECMediaDeviceActiveRoute { Video = source, Audio = source } }
            });
            // An input source is sent as IAVD with its number and the tv source as ITVD0, and the
            // panel input follows: 3 for input3, 0 for tv.
            Assert.True(Wait.Until(() => panel.input == input && sent.Last() == frame));
            var routes = display.media.activeRoutes;
            Assert.Equal(source, routes[SharpDisplay.cDisplay].Video);
            Assert.Equal(source, routes[SharpDisplay.cDisplay].Audio);
            Assert.Equal(source, routes[SharpDisplay.cAudioOut].Audio);
            // The audio sink takes the same source for audio and keeps Video empty.
            Assert.Equal("", routes[SharpDisplay.cAudioOut].Video);
        }

        [Theory]
        [InlineData(false, 4, "input4")]
        [InlineData(true, 0, "tv")]
        public void Status_QueryReplies_UpdateModelAndValues(bool echo, int input, string route)
        {
            var said = new ConcurrentQueue<string>();
            sharp.onValue = (id, value) => said.Enqueue(id + "=" + value);
            // With echo the panel repeats each command before its reply; both ways the status must
            // parse the same.
            panel.echo = echo;
            panel.volume = 33;
            panel.muted = true;
            panel.input = input;
            Start(true);
            // Input 0 reads back as the tv source, any other number as inputN.
            Assert.Equal(route, display.media.activeRoutes[SharpDisplay.cDisplay].Video);
            Assert.True(display.isOn);
            Assert.Equal(33 / 60.0, display.audio.relative, 6);
            Assert.True(display.audio.isMuted);
            // The value is found with the id given in lower case.
            Assert.Equal("33", sharp.get("volm"));
            // POWR, VOLM and MUTE replies are reported in that order, each as id and raw value.
            Assert.Equal(new[] { "POWR=1", "VOLM=33", "MUTE=1" }, said.Take(3));
            var values = sharp.values;
            Assert.Equal("1", values["POWR"]);
            // With input 0 the stored IAVD value is empty.
            Assert.Equal(input == 0 ? "" : input.ToString(), sharp.get("IAVD"));
        }

        [Fact]
        public void Link_BuildsNamedMedia_AndSendsStartup()
        {
            sharp.pollingSeconds = 0;
            // Names map to nodes in order, starting at tv; blank and null entries keep the
            // default, so tv is "Cable" and input3 "Laptop", while input1, input2 and input9 keep
            // their HDMI names.
            sharp.Link(new[] { "Cable", " ", null, "Laptop" });
            Assert.True(Wait.Until(() => sent.Count == 2));
            // With the panel answering and polling off, startup sends exactly RSPW1 and then the
            // power query.
            Assert.Equal(new[] { "RSPW1   \r", "POWR????\r" }, sent);
            var nodes = display.media.nodes;
            Assert.Equal(new[] { "Cable", "HDMI 1", "HDMI 2", "Laptop", "HDMI 9" },
                new[] { "tv", "input1", "input2", "input3", "input9" }.Select(n => nodes[n].Name));
            Assert.Equal(12, nodes.Count);
            // tv is listed first among the display sink's video sources.
            Assert.Equal("tv", display.media.availableRoutes[SharpDisplay.cDisplay].VideoSources[0]);
            // Linking again without names resets them to defaults: tv is "TV" again.
            sharp.Link();
            Assert.Equal("TV", display.media.nodes["tv"].Name);
        }

        [Fact]
        public void Link_RetriesStartupEvery5s_UntilPanelAnswers()
        {
            var clock = Stopwatch.StartNew();
            var unanswered = new ConcurrentQueue<string>();
            // No transport, so lone's frames go only to a queue; its RSPW1 is never answered and
            // gets retried.
            var lone = new SOLNOTECSharp { onSend = unanswered.Enqueue, pollingSeconds = 0 };
            try
            {
                Start(false);
                lone.Link();
                // Two unanswered RSPW1 frames mean one retry, well within 15 s.
                Assert.True(Wait.Until(() => unanswered.Count(f => f == "RSPW1   \r") == 2, 15000));
                // The retry comes only after the first 5 s.
                Assert.True(clock.ElapsedMilliseconds >= 4500);
                Thread.Sleep(300);
                // The answered object sent RSPW1 once and never retried.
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
            // Poll log lines end with a count that rises by one per missed poll; each is recorded
            // with its time so the intervals can be compared.
            sharp.onConsole = t => { if (t.StartsWith("SOLNOTECSharp.poll ")) polls.Enqueue((t, clock.ElapsedMilliseconds)); };
            Start(true, 1);
            Assert.True(display.isAvailable);
            // A silent panel receives frames but never answers, so each poll goes unanswered.
            panel.silent = true;
            Assert.True(Wait.Until(() => !display.isAvailable, 15000));
            var ticks = polls.ToList();
            // The entry ending " 2" is where the display went unavailable; the two before it end
            // in " 1" and " 0".
            int offline = ticks.FindIndex(p => p.Item1.EndsWith(" 2"));
            Assert.EndsWith(" 1", ticks[offline - 1].Item1);
            Assert.EndsWith(" 0", ticks[offline - 2].Item1);
            // The first missed poll doubles the 1 s interval: the next one is longer than the one before.
            Assert.True(ticks[offline].Item2 - ticks[offline - 1].Item2 > ticks[offline - 1].Item2 - ticks[offline - 2].Item2);
            panel.silent = false;
            // An answered poll makes the display available again.
            Assert.True(Wait.Until(() => display.isAvailable, 10000));
            // While on, a poll queries all status, not just power.
            Assert.True(sent.Count(f => f == "VOLM????\r") >= 2);
            sharp.Dispose();
            int count = sent.Count;
            Thread.Sleep(1000);
            Assert.Equal(count, sent.Count);
            // After disposal, command refuses the frame and returns false.
            Assert.False(sharp.command("POWR", "????"));
        }

        [Theory]
        [InlineData("POWR", "1", "POWR1   \r")]
        [InlineData("VOLM", "12345", "VOLM1234\r")]
        [InlineData("RSPW", null, "RSPW    \r")]
        public void Frame_PadsOrCutsValueToFour_AndEndsWithCR(string id, string value, string framed)
        {
            // The value is padded with spaces or cut to four characters: "12345" becomes "1234",
            // and null becomes four spaces.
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
            // Each piece is fed as its own delivery, so a reply split across deliveries, an echo
            // split mid-frame, and stray LF or empty lines must all be joined into the line "25".
            foreach (string part in deliveries.Split('|')) sharp.Received(part);
            Assert.True(Wait.Until(() => sharp.get("VOLM") == "25"));
            // 25 over 60 gives about 0.417.
            Assert.Equal(25 / 60.0, display.audio.relative, 6);
        }

        // The echo of a set command comes back trimmed of its value's padding: it must be skipped,
        // not taken as the reply that lets the next frame go out.
        [Fact]
        public void Pairing_EchoIsSkipped_NextFrameWaitsForReply()
        {
            sharp.onSend = f => sent.Enqueue(f);
            // Two commands are queued; only the first goes out until its reply arrives.
            sharp.command("POWR", "1");
            sharp.command("VOLM", "????");
            Assert.True(Wait.Until(() => sent.Count == 1));
            // The trimmed echo POWR1 is skipped, so after 200 ms VOLM???? is still waiting.
            sharp.Received("POWR1\r");
            Thread.Sleep(200);
            Assert.Single(sent);
            // OK is the reply that frees the queue for the next frame.
            sharp.Received("OK\r");
            Assert.True(Wait.Until(() => sent.Count == 2));
            // Echo and reply in one delivery: the echo is skipped and 25 is taken as the reply.
            sharp.Received("VOLM????\r25\r");
            Assert.True(Wait.Until(() => sharp.get("VOLM") == "25"));
        }
    }
}
