/*
 * Checks the mode interlock list: setMode makes one mode current and logs each choice under the
 * owner device's name. A list built on a plain button list logs the mode but keeps Current empty.
 * Owner is a stub that collects console lines.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace Tests
{
    public class InterlockTests
    {
        class Owner : ICPLLCOwner
        {
            public readonly List<string> lines = new List<string>();
            public DriverEntity Entity => null;
            public SOLNOTECBaseDevice Device { get; } = new SOLNOTECBaseDevice() { Name = "Panel" };
            /// <summary>
            /// Each read gives a new delegate to lines.Add, so all console output ends up in lines,
            /// in order.
            /// </summary>
            public Action<string> onConsole => lines.Add;
        }

        class PlainList : CPLLCSDKDeviceListInterlock
        {
            public PlainList(ICPLLCOwner owner) : base(owner, new SOLNOTECListButtonsDevice(), "Picture", 4) { }
            /// <summary>
            /// Returns a plain button list for each item; with it, PlainList keeps no current mode,
            /// as the second test shows.
            /// </summary>
            protected override CPLLCSDKExtensionUIButtonList newList(string item, int number) { return new CPLLCSDKExtensionUIButtonList(listOwner(), null, 100, item, number); }
        }

        [Fact]
        public void OneModeIsOnAtATime()
        {
            var owner = new Owner();
            var list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice() { coverType = "dark" }, "Picture", 4);
            // A new list has no mode yet: Current is empty, not null.
            Assert.Equal(string.Empty, list.Current);
            list.setMode("Movie");
            Assert.Equal("Movie", list.Current);
            list.setMode("Game");
            Assert.Equal("Game", list.Current);
            // One line when the list is built, then one per setMode, each starting with the owner
            // device's name.
            Assert.Equal(new[] { "Panel Mode >> Picture >> 4 button(s)", "Panel Mode among >> Movie", "Panel Mode among >> Game" }, owner.lines);
        }

        [Fact]
        public void AListThatIsNoInterlockLogsTheModeAndReportsNone()
        {
            var owner = new Owner();
            var list = new PlainList(owner);
            list.setMode("Movie");
            Assert.Equal(string.Empty, list.Current);
            Assert.Contains("Panel Mode among >> Movie", owner.lines);
        }
    }
}
