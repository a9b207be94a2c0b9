using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What every device shows: its names, its number, whether it can be reached, and where it
    /// reports log lines and exceptions.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string Name { get; set; }
        public string URL { get; set; }
        public int Number { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public bool isAvailable { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }
}
