using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>How a raise or lower button acts.</summary>
    public enum SOLNOTECCommandFunction
    {
        /// <summary>Released: stops a repeat.</summary>
        Low,
        /// <summary>Pressed: steps now and repeats while held.</summary>
        High,
        /// <summary>Steps once.</summary>
        Pulse
    }

    public class SOLNOTECRange
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
    }

    /// <summary>Level and mute, what the device can do with them, and their handlers.</summary>
    public class SOLNOTECAudioLevel
    {
        public double relative { get; set; }
        public bool isMuted { get; set; }
        public SOLNOTECRange relativeRange { get; set; }

        public bool hasDecibels { get; set; }
        public bool hasSetDecibels { get; set; }
        public bool hasMinIsNegativeInfinity { get; set; }
        public bool hasMode { get; set; }
        public bool hasSetMode { get; set; }
        public bool hasSetToDefault { get; set; }

        public Action<SOLNOTECCommandFunction> onRaise;
        public Action<SOLNOTECCommandFunction> onLower;
        public Action<double> onSetRelative;
        public Action onMute;
        public Action onUnmute;
        public Action onToggleMute;
    }
}
