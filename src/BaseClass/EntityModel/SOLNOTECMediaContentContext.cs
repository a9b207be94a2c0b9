namespace SOLNOTEC.BaseClass.EntityModel
{
    public enum SOLNOTECMediaContentContextSuitability
    {
        Primary,
        Secondary
    }

    /// <summary>What a device is fit for in a meeting or a show.</summary>
    public class SOLNOTECMediaContentContext
    {
        public bool hasMicrophone { get; set; }
        public bool hasVideoCamera { get; set; }
        public SOLNOTECMediaContentContextSuitability videoDisplay { get; set; }
        public SOLNOTECMediaContentContextSuitability speaker { get; set; }
    }
}
