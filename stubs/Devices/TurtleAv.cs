// Stand-in for a TurtleAv encoder/decoder matrix: CR LF text lines "SET DEC <dec> SWITCH <enc|000> AUDIO|VIDEO",
// each answered with the decoder's new source. Encoders are 001, 002 ...; decoders 101, 102 ...
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Devices
{
    public class TurtleAv : TcpStandIn
    {
        readonly int encoders;

        public TurtleAv(int port, int encoders, int decoders) : base("turtleav", port)
        {
            this.encoders = encoders;
            Video = Enumerable.Repeat("000", decoders).ToArray();
            Audio = Enumerable.Repeat("000", decoders).ToArray();
        }

        /// <summary>The encoder shown on each decoder (index decoder - 101), 000 for none.</summary>
        public string[] Video { get; private set; }
        public string[] Audio { get; private set; }

        protected override void Converse(NetworkStream stream)
        {
            string command;
            while ((command = ReadUntil(stream, "\r\n")) != null)
            {
                string reply;
                lock (this) reply = Answer(command.Trim());
                Print("{0} -> {1}; video {2}; audio {3}", command.Trim(), reply, Table(Video), Table(Audio));
                Write(stream, reply + "\r\n");
            }
        }

        string Answer(string command)
        {
            Match set = Regex.Match(command, @"^SET DEC (\d{3}) SWITCH (\d{3}) (AUDIO|VIDEO)$", RegexOptions.IgnoreCase);
            if (!set.Success) return "ERROR UNKNOWN COMMAND";
            int decoder = int.Parse(set.Groups[1].Value) - 100, encoder = int.Parse(set.Groups[2].Value);
            string kind = set.Groups[3].Value.ToUpperInvariant();
            string[] table = kind == "VIDEO" ? Video : Audio;
            if (decoder < 1 || decoder > table.Length) return "ERROR NO DECODER " + set.Groups[1].Value;
            if (encoder > encoders) return "ERROR NO ENCODER " + set.Groups[2].Value;
            table[decoder - 1] = set.Groups[2].Value;
            return string.Format("DEC STATUS {0} {1} SWITCH TO {2}", set.Groups[1].Value, kind, table[decoder - 1]);
        }

        static string Table(string[] table)
        {
            return string.Join(" ", table.Select((encoder, i) => (101 + i) + "<" + encoder));
        }
    }
}
