// Stand-in for an AudioSim Moon receiver over TCP: CR-terminated commands, each answered with a status frame
// "#LLA3VVVV00II00SS" + CR (LL the hex length after it, CR included; VVVV the volume x 8, II the input, SS bit 0
// power, bit 1 mute).
using System;
using System.Globalization;
using System.Net.Sockets;

namespace Devices
{
    public class Moon : TcpStandIn
    {
        public const int MaxVolume = 80;

        public Moon(int port) : base("moon", port)
        {
            Input = "01";
            Volume = 20;
        }

        public bool Power { get; private set; }
        public bool Mute { get; private set; }
        public int Volume { get; private set; }
        public string Input { get; private set; }

        protected override void Converse(NetworkStream stream)
        {
            string command;
            while ((command = ReadUntil(stream, "\r")) != null)
            {
                string frame;
                lock (this) frame = Answer(command.Trim());
                Print("{0} -> {1}; power {2}, mute {3}, volume {4}, input {5}", command.Trim(), frame ?? "unknown command",
                    Power ? "on" : "off", Mute ? "on" : "off", Volume, Input);
                if (frame != null) Write(stream, frame + "\r");
            }
        }

        /// <summary>Changes the state as the command says; the status frame, or null for a command it doesn't know.</summary>
        string Answer(string command)
        {
            string[] words = command.Split(' ');
            string value = words.Length == 2 ? words[1] : null;
            int raw;
            if (words[0] == "PWR" && (value == "ON" || value == "OFF")) Power = value == "ON";
            else if (words[0] == "MUTE" && (value == "ON" || value == "OFF")) Mute = value == "ON";
            else if (command == "VOL UP") Volume = Math.Min(Volume + 1, MaxVolume);
            else if (command == "VOL DN") Volume = Math.Max(Volume - 1, 0);
            else if (words[0] == "VOL" && value != null && value.Length == 4 && int.TryParse(value, NumberStyles.HexNumber, null, out raw))
                Volume = Math.Min(raw / 8, MaxVolume);
            else if (words[0] == "SRC" && value != null && value.Length == 2) Input = value;
            else if (command != "STATUS") return null;
            string body = string.Format("A3{0:X4}00{1}00{2:X2}", Volume * 8, Input, (Power ? 1 : 0) | (Mute ? 2 : 0));
            return string.Format("#{0:X2}{1}", body.Length + 1, body);
        }
    }
}
