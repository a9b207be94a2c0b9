using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECDevicePowerState
    {
        Off,
        On
    }

    /// <summary>Power state and the handlers that turn a device on, off or over.</summary>
    public class SOLNOTECDevicePower
    {
        public SOLNOTECDevicePowerState state { get; set; }

        public Action onOn;
        public Action onOff;
        public Action onToggle;
    }
}
