using System;

namespace SOLNOTEC.SDK.Device
{
    using BaseClass;
    using SDK.Extension;

    /// <summary>
    /// A list-buttons device shown on the host's UI as a list of number buttons for an item.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        readonly ICPLLCOwner owner;
        readonly SOLNOTECListButtonsDevice device;

        /// <summary>
        /// The list is made here, through newList, with the owner's console already set.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            onConsole = owner.onConsole;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{ownerDevice().Name} List >> {item} >> {number} button(s)");
            return new CPLLCSDKExtensionUIButtonList(listOwner(), listDevice().coverType, 100, item, number);
        }

        /// <summary>The device the owner drives.</summary>
        protected SOLNOTECBaseDevice ownerDevice() { return owner.Device; }
        /// <summary>The owner the list is shown for.</summary>
        protected ICPLLCOwner listOwner() { return owner; }
        /// <summary>The list-buttons device.</summary>
        protected SOLNOTECListButtonsDevice listDevice() { return device; }
    }
}
