namespace SOLNOTEC.BaseClass.EntityModel.AV
{
    /// <summary>
    /// What a flat panel display can do. Power and media are there from the start; audio stays
    /// null until the device sets it.
    /// </summary>
    public class SOLNOTECFlatPanelDisplayCapabilities
    {
        public SOLNOTECDevicePower devicePower { get; set; } = new SOLNOTECDevicePower();
        public SOLNOTECAudioLevel audioLevel { get; set; }
        public SOLNOTECMediaDevice mediaDevice { get; set; } = new SOLNOTECMediaDevice();
        public SOLNOTECMediaContentContext mediaContentContext { get; set; }
    }

    public class SOLNOTECFlatPanelDisplayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }

        public SOLNOTECFlatPanelDisplayCapabilities Capabilities { get; } = new SOLNOTECFlatPanelDisplayCapabilities();
    }
}
