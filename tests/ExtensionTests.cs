/*
 * Tests the extension base through a small subclass, Ext, that builds four prompts and exposes
 * protected members. Pass feeds one value to the host's configuration controller, which calls
 * ApplyConfigurationItems. There the base takes the values, then the pass hook may write errors
 * into eDict before the return handler filters and returns them. Other tests drive the link
 * poller, the debug switch, the licence, disposal, and the flat panel display entity with an Ext
 * as its owner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Support;
using Xunit;
using A = Crestron.DeviceDrivers.SDK.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
    // An extension as its author writes one (Extension stops at a hidden node lookup in its constructor).
    class Ext : CPLLCSDKExtension
    {
        /// <summary>
        /// Ids of the first two prompts, read from SOLNOTECKey; the first test checks that they
        /// come before polling and name.
        /// </summary>
        public static readonly string Key = SOLNOTECKey.Decode(-1878597396), Channel = SOLNOTECKey.Decode(-1878598881);
        /// <summary>
        /// Record each debuggingChanged and licenseStateChanged call in order, so tests can wait
        /// for them and compare them across threads.
        /// </summary>
        public readonly ConcurrentQueue<bool> debug = new ConcurrentQueue<bool>(), license = new ConcurrentQueue<bool>();
        public Action pass; // runs inside each pass, after the values are taken

        public Ext()
            : base(new DriverControllerCreationArgs(), new DriverImplementationResources() { Transport = new DriverTransport() }, null, new CPLLCSDKDeviceSettings() { isSerial = true }, "ext") { }

        /// <summary>
        /// Builds the prompt list: the standard prompts, the polling item, and a string item "name"
        /// with default "def". Tests that pass configuration call it first.
        /// </summary>
        public Ext Prompts()
        {
            beginExtension(true, true);
            standardPromptsExtension();
            nd.addPolling(30, 10, 3600, false, "Polling", "Seconds");
            nd.addString("name", "Name", "A name", "def");
            endExtension(ApplyConfigurationItems);
            return this;
        }

        /// <summary>
        /// Sends one item's value; id defaults to "name", and a null value still goes as an entry,
        /// so every pass carries exactly one item.
        /// </summary>
        public ConfigurationItemErrors Pass(A action, string step = null, string id = "name", object value = null) =>
            ConfigurationController.ApplyConfiguration(action, step, new Dictionary<string, DriverEntityValue?>() { [id] = new DriverEntityValue(value) });

        protected override ConfigurationItemErrors ApplyConfigurationItems(A action, string step, IDictionary<string, DriverEntityValue?> values)
        {
            var errors = base.ApplyConfigurationItems(action, step, values);
            // Without a hook the base result stands as is. With one, errors written by the hook
            // are collected by handleApplyConfigurationItemsReturn, which also applies the
            // first-call filter tested below.
            if (pass == null) return errors;
            pass();
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Public wrappers around protected members, so the tests can drive linking and the error
        /// helper directly.
        /// </summary>
        public void LinkAgain(Action link) => linkAgain(link);
        public void LinkDone() => linkDone();
        public void InvalidUsernamePassword() => invalidUsernamePassword();
        /// <summary>
        /// These overrides only record; they do not call the base.
        /// </summary>
        public override void debuggingChanged(bool on) => debug.Enqueue(on);
        public override void licenseStateChanged(bool state) => license.Enqueue(state);
    }

    public class ExtensionTests
    {
        static readonly string Skipped = SOLNOTECKey.Decode(-1878590881), LinkMessage = SOLNOTECKey.Decode(-1878620661);

        [Fact]
        public void ConfigurationPassHandsHostValuesToThePromptsAndErrorsBack()
        {
            using var x = new Ext().Prompts();
            // The standard prompts come first, then polling and name, in the order they were
            // added.
            Assert.Equal(new[] { Ext.Key, Ext.Channel, CPLLCSDKExtensionDefinition.cPolling, "name" }, x.Args.Definition.Items.Select(i => i.Id));
            Assert.Equal("def", x.nd.getString("name"));
            // A First pass with a new value is taken at once and marks the item changed; the null
            // result means no item errors.
            Assert.Null(x.Pass(A.First, value: "new"));
            Assert.Equal("new", x.nd.getString("name"));
            Assert.True(x.Attributes["name"].Changed);
            // Applying the same value again in a step clears Changed, since the value no longer
            // differs.
            Assert.Null(x.Pass(A.StepApplied, "step", value: "new"));
            Assert.False(x.Attributes["name"].Changed);
            x.pass = () => x.eDict["name"] = "bad";
            // The hook's error comes back as the single item error, while the value "other" is
            // still taken, as the check after the skipped step shows.
            Assert.Equal("bad", Assert.Single(x.Pass(A.StepApplied, "step", value: "other")).Value);
            x.pass = null;
            // The skipped step takes nothing and answers nothing, though an error is pending.
            Assert.Null(x.Pass(A.StepApplied, Skipped, value: "skipped"));
            Assert.Equal("other", x.nd.getString("name"));
        }

        [Theory]
        [InlineData(true, null, false, true)]            // the first First pass while linking: dropped
        [InlineData(false, null, false, false)]          // no link poller: kept
        [InlineData(true, A.First, false, false)]        // a later First pass: kept
        [InlineData(true, A.MetadataChanged, false, true)] // MetadataChanged keeps the first-call state
        [InlineData(true, A.First, true, true)]          // so does the skipped step
        public void FirstCallFilterDropsTheLinkMessageOnlyOnTheFirstFirstPassWhileLinking(bool linking, A? before, bool skipped, bool dropped)
        {
            using var x = new Ext().Prompts();
            // An empty link action is enough to put the extension into the linking state with a
            // running link poller.
            if (linking) x.LinkAgain(() => { });
            // An earlier pass, of a normal step or of the skipped step, decides whether the
            // following First pass still counts as the first call.
            if (before != null) x.Pass(before.Value, skipped ? Skipped : "step");
            // The hook writes the link message and one other error; only the link message can be
            // filtered.
            x.pass = () => { x.eDict["a"] = LinkMessage; x.eDict["b"] = "other"; };
            // When dropped, only "b" remains; otherwise both come back, sorted.
            Assert.Equal(dropped ? new[] { "b" } : new[] { "a", "b" }, x.Pass(A.First).Keys.OrderBy(k => k));
        }

        [Fact]
        public void LinkAgainRunsTheActionAndAStaleGenerationNever()
        {
            using var x = new Ext();
            var runs = new ConcurrentQueue<string>();
            using var entered = new ManualResetEventSlim();
            using var go = new ManualResetEventSlim();
            // The action runs on the poller's thread and blocks there until the test has called
            // LinkDone.
            x.LinkAgain(() =>
            {
                runs.Enqueue("first");
                entered.Set();
                go.Wait(5000);
                // Called after LinkDone has ended the generation this action belongs to, so the
                // request is ignored and "second" never runs.
                x.LinkAgain(() => runs.Enqueue("second"));
            });
            Assert.True(entered.Wait(5000));
            x.LinkDone(); // from another thread while the action runs: its linkAgain is stale
            go.Set();
            // Half a second without a second run shows that the stale call was dropped, not just
            // slow.
            Assert.False(Wait.Until(() => runs.Count == 2, 500));
        }

        [Fact]
        public void LinkAgainWhileLinkingReusesThePollerAndLinkDoneEndsIt()
        {
            using var x = new Ext();
            var runs = new ConcurrentQueue<string>();
            x.LinkAgain(() => runs.Enqueue("a"));
            // The first call on a fresh extension runs its action at once.
            Assert.True(Wait.Until(() => runs.Count == 1, 5000));
            x.LinkAgain(() => runs.Enqueue("b")); // the same poller: its next timeout is a period away
            Assert.False(Wait.Until(() => runs.Count > 1, 300));
            // Ends the poller before its next timeout, so "b" never runs and the next LinkAgain
            // starts a fresh poller.
            x.LinkDone();
            x.LinkAgain(() => runs.Enqueue("c")); // a new poller: runs at once
            Assert.True(Wait.Until(() => runs.Count == 2, 5000));
            // The queue keeps run order: "a" from the first poller, "c" from the second.
            Assert.Equal(new[] { "a", "c" }, runs);
        }

        [Fact]
        public void ErrorHelpersComeBackFromAPassAsTheirItemsErrors()
        {
            using var x = new Ext().Prompts();
            // The hook writes both credential errors during the pass.
            x.pass = x.InvalidUsernamePassword;
            var errors = x.Pass(A.StepApplied, "step");
            // Sorted ordinally, "password" comes before "username"; both items the helper marks
            // come back as errors.
            Assert.Equal(new[] { CPLLCIO.cPassword, CPLLCIO.cUsername }, errors.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // Only checks that the messages are non-empty, not their wording.
            Assert.All(errors.Values, m => Assert.False(string.IsNullOrEmpty(m)));
        }

        [Fact]
        public void HostDebugFlagReachesDebuggingChangedAndTheConsole()
        {
            using var x = new Ext().Prompts();
            var output = new StringWriter();
            var console = Console.Out;
            // Captures console output to see which console lines pass the debug switch; the
            // finally restores it even when an assertion fails.
            Console.SetOut(output);
            try
            {
                // Written before debugging is on; the last check shows it never reached the
                // console.
                x.onConsole("marker-1");
                // The change reaches debuggingChanged asynchronously, so the test waits on the
                // queue rather than checking at once.
                x.Resources.InitLogger.DebugEnabled = true;
                Assert.True(Wait.Until(() => x.debug.Count == 1, 5000));
                // isTesting follows the host's debug flag here, on and then off again.
                Assert.True(x.isTesting);
                x.onConsole("marker-2");
                x.Resources.InitLogger.DebugEnabled = false;
                Assert.True(Wait.Until(() => x.debug.Count == 2, 5000));
                x.onConsole("marker-3");
            }
            finally { Console.SetOut(console); }
            Assert.Equal(new[] { true, false }, x.debug);
            Assert.False(x.isTesting);
            // Of the three markers, only the one written while debugging was on appears in the
            // output.
            Assert.Equal(new[] { "marker-2" }, new[] { "marker-1", "marker-2", "marker-3" }.Where(output.ToString().Contains));
        }

        [Fact]
        public void RefusedKeyLeavesTheExtensionUnlicensed()
        {
            using var x = new Ext().Prompts();
            x.pass = x.onEnd; // as Extension ends a clean pass
            // The key is taken without an item error, yet licensing fails: the refusal shows only
            // in isLicensed and in one licenseStateChanged(false).
            Assert.Null(x.Pass(A.First, id: Ext.Key, value: "ANY-KEY"));
            Assert.False(x.isLicensed);
            Assert.Equal(new[] { false }, x.license);
        }

        [Fact]
        public void DisplayEntityPublishesTheDisplayAndHandsHostCommandsToItsHandlers()
        {
            using var x = new Ext();
            // Display number 2, available; the handlers below record each call as text, so the
            // order can be compared at the end.
            var d = new SOLNOTECFlatPanelDisplayDevice() { Number = 2, isAvailable = true };
            var calls = new List<string>();
            // Rec makes a handler that records a fixed name.
            Action Rec(string c) => () => calls.Add(c);
            var p = d.Capabilities.devicePower;
            (p.state, p.onOn, p.onOff, p.onToggle) = (SOLNOTECDevicePowerState.On, Rec("on"), Rec("off"), Rec("toggle"));
            d.Capabilities.audioLevel = new SOLNOTECAudioLevel()
            {
                relative = 0.25, isMuted = true, onRaise = f => calls.Add("raise " + f), onLower = f => calls.Add("lower " + f),
                onSetRelative = r => calls.Add("set " + r), onMute = Rec("mute"), onUnmute = Rec("unmute"), onToggleMute = Rec("toggle mute"),
            };
            var media = d.Capabilities.mediaDevice;
            media.onRoute = r => calls.Add("route " + string.Join(",", r.Select(kv => kv.Key + "=" + kv.Value.Video)));
            // One sink with both sources and one audio-only sink with an empty Video, to check the
            // video-then-audio choice.
            media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>()
            {
                ["display"] = new SOLNOTECMediaDeviceActiveRoute() { Video = "input3", Audio = "input3" },
                ["audioOut"] = new SOLNOTECMediaDeviceActiveRoute() { Video = "", Audio = "input2" },
            };
            using var e = new CPLLCSDKDeviceFlatPanelDisplay(x, d);
            int published = 0;
            e.PropertiesChanged += (s, a) => published++;
            // Link registers the entity and publishes once, so the event counter reads 1.
            e.Link();
            Assert.Same(e, x.Entities[e.ControllerId]);
            Assert.Equal((PowerState.On, 0.25, true, true, 1), (e.Power, e.Level, e.IsMuted, e.IsOnline, published));
            // The audio-only sink publishes its audio source.
            Assert.Equal(new Dictionary<string, string>() { ["display"] = "input3", ["audioOut"] = "input2" }, e.Routes);
            (p.state, d.isAvailable) = (SOLNOTECDevicePowerState.Off, false);
            e.Update();
            // Update republishes the changed power and availability and raises a second event.
            Assert.Equal((PowerState.Off, false, 2), (e.Power, e.IsOnline, published));
            // Released LevelRaise sends Low; each command is expected to appear once, in call
            // order.
            e.PowerOn(); e.PowerOff(); e.PowerToggle(); e.LevelRaise(true); e.LevelRaise(false); e.LevelLower(true);
            e.SetLevel(1); e.Mute(); e.Unmute(); e.ToggleMute(); e.Route("display", "input4");
            e.licenseStateChanged(false);
            e.PowerOn(); // unlicensed: handed to nothing
            // The list ends with the route, so the PowerOn after the licence loss never reached a
            // handler.
            Assert.Equal(new[] { "on", "off", "toggle", "raise High", "raise Low", "lower High", "set 1", "mute", "unmute", "toggle mute", "route display=input4" }, calls);
        }

        [Fact]
        public void DisposeStopsTheDebugSwitchTheLinkAndTheScopesPollers()
        {
            // Not in a using, so the test disposes x itself midway and then checks that nothing
            // tied to it still runs.
            var x = new Ext().Prompts();
            using var scoped = new SOLNOTECPolling(); // made in x's scope
            int ticks = 0, links = 0;
            x.LinkAgain(() => Interlocked.Increment(ref links));
            Assert.True(Wait.Until(() => links == 1, 5000));
            // Disposal ends the running link poller, the debug switch, and pollers created in x's
            // scope, such as scoped.
            x.Dispose();
            scoped.onTimedout = () => Interlocked.Increment(ref ticks);
            scoped.Start(1); // released with x: never fires
            // After disposal LinkAgain runs nothing, so links stays 1.
            x.LinkAgain(() => Interlocked.Increment(ref links));
            x.Resources.InitLogger.DebugEnabled = true;
            Thread.Sleep(1200); // past two checks of the debug switch
            // No tick from scoped, no second link run, and no debug change were recorded.
            Assert.Equal((0, 1), (ticks, links));
            Assert.Empty(x.debug);
        }
    }
}
