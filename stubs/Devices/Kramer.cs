// Stand-in for a Kramer matrix switcher speaking Protocol 3000 over TCP: CR-terminated commands, "~01@..." replies.
// It keeps the video and audio route tables (the input shown on each output, 0 for none).
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Devices
{
    public class Kramer : TcpStandIn
    {
        readonly int inputs;

        public Kramer(int port, int inputs, int outputs) : base("kramer", port)
        {
            this.inputs = inputs;
            Video = new int[outputs];
            Audio = new int[outputs];
        }

        /// <summary>The input routed to each output (index output - 1).</summary>
        public int[] Video { get; private set; }
        public int[] Audio { get; private set; }

        protected override void Converse(NetworkStream stream)
        {
            string command;
            while ((command = ReadUntil(stream, "\r")) != null)
            {
                command = command.Trim();
                string reply;
                lock (this) reply = Answer(command);
                Print("{0} -> {1}; video {2}; audio {3}", command, reply, Table(Video), Table(Audio));
                Write(stream, reply + "\r\n");
            }
        }

        string Answer(string command)
        {
            // Only upper-case commands with a single route each are matched here, while Protocol
            // 3000 devices also accept lower case and several comma-separated routes in one
            // command.
            Match route = Regex.Match(command, @"^#(VID|AUD) (\d+)>(\d+)$");
            Match query = Regex.Match(command, @"^#(VID|AUD)\? (\d+)$");
            if (route.Success)
            {
                int input = int.Parse(route.Groups[2].Value), output = int.Parse(route.Groups[3].Value);
                int[] table = route.Groups[1].Value == "VID" ? Video : Audio;
                if (input > inputs || output < 1 || output > table.Length) return "~01@" + command.Substring(1) + " ERR";
                table[output - 1] = input;
                return "~01@" + command.Substring(1) + " OK";
            }
            if (query.Success)
            {
                int output = int.Parse(query.Groups[2].Value);
                int[] table = query.Groups[1].Value == "VID" ? Video : Audio;
                if (output < 1 || output > table.Length) return "~01@" + command.Substring(1) + " ERR";
                return string.Format("~01@{0} {1}>{2}", query.Groups[1].Value, table[output - 1], output);
            }
            return "~01@" + command.TrimStart('#') + " ERR";
        }

        static string Table(int[] table)
        {
            return string.Join(" ", table.Select((input, i) => (i + 1) + "<" + input));
        }
    }
}
