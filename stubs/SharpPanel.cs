// STAND-IN: the SHARP AQUOS panel, a device that cannot be had here. It answers the line protocol
// that SOLNOTECSharp's comments describe: each command is "<ID><value padded to 4><CR>", a set
// command gets OK or ERR, a "????" query gets the status number, all from its own power, volume,
// mute and input state. While off it takes only the power commands.
using System;
using System.Globalization;
using System.Text;

namespace Stubs
{
    public class SharpPanel
    {
        readonly Action<string> reply;
        readonly StringBuilder line = new StringBuilder();
        readonly object sync = new object();

        public SharpPanel(Action<string> reply) { this.reply = reply; }

        public bool power { get; set; }
        public int volume { get; set; } = 20;
        public bool muted { get; set; }
        /// <summary>0 is the TV source, 1 to 9 the numbered inputs.</summary>
        public int input { get; set; } = 1;
        /// <summary>Set to echo each command line before its answer.</summary>
        public bool echo { get; set; }
        /// <summary>Set to answer nothing, as a panel that is unplugged.</summary>
        public bool silent { get; set; }

        /// <summary>What the panel receives on its serial line.</summary>
        public void Input(string data)
        {
            foreach (char c in data)
            {
                string command;
                lock (sync)
                {
                    if (c != '\r') { line.Append(c); continue; }
                    command = line.ToString();
                    line.Clear();
                }
                if (silent) continue;
                if (echo) reply(command + "\r");
                reply(answer(command) + "\r");
            }
        }

        string answer(string command)
        {
            if (command.Length != 8) return "ERR";
            string id = command.Substring(0, 4);
            string value = command.Substring(4).Trim();
            bool query = value == "????";
            int n = -1;
            if (!query && !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n)) return "ERR";
            lock (sync)
            {
                switch (id)
                {
                    case "POWR":
                        if (query) return power ? "1" : "0";
                        if (n > 1) return "ERR";
                        power = n == 1;
                        return "OK";
                    case "RSPW":
                        return n > 2 ? "ERR" : "OK";
                }
                if (!power) return "ERR";
                switch (id)
                {
                    case "VOLM":
                        if (query) return volume.ToString(CultureInfo.InvariantCulture);
                        if (n > 60) return "ERR";
                        volume = n;
                        muted = false;
                        return "OK";
                    case "MUTE":
                        if (query) return muted ? "1" : "2";
                        if (n > 2) return "ERR";
                        muted = n == 0 ? !muted : n == 1;
                        return "OK";
                    case "IAVD":
                        if (query) return input == 0 ? "ERR" : input.ToString(CultureInfo.InvariantCulture);
                        if (n < 1 || n > 9) return "ERR";
                        input = n;
                        return "OK";
                    case "ITVD":
                        input = 0;
                        return "OK";
                    default:
                        return "ERR";
                }
            }
        }
    }
}
