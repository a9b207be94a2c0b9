/*
 * Wraps a button-list device so its list is built as an interlock list, logging mode changes to
 * the console and forwarding them to that list.
 */
namespace SOLNOTEC.SDK.Device
{
    using BaseClass;
    using SDK.Extension;

    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number) { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{ownerDevice().Name} Mode >> {item} >> {number} button(s)");
            // The cover type comes from the listed device, so the built list follows whatever
            // device was passed to the constructor.
            return new CPLLCSDKExtensionUIListInterlock(listOwner(), listDevice().coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string when the list is missing or not an interlock list.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
        /// <summary>
        /// Always logs, but changes nothing unless the list is an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"{ownerDevice().Name} Mode among >> {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
