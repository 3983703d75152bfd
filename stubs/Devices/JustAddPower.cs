// Stand-in for Just Add Power receivers: each takes "channel N" lines (CR LF) and keeps the channel it was told.
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Devices
{
    public class JustAddPower : Receivers
    {
        public JustAddPower(int port, int receivers) : base("justaddpower", port, receivers)
        {
            Channel = new int[receivers];
        }

        /// <summary>The channel each receiver is tuned to (index receiver - 1), 0 for none yet.</summary>
        public int[] Channel { get; private set; }

        protected override void Converse(int receiver, NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Match channel = Regex.Match(line, @"^channel (\d+)$");
                if (channel.Success) lock (this) Channel[receiver - 1] = int.Parse(channel.Groups[1].Value);
                Print("receiver {0} (127.0.0.{0}): {1} -> {2}", receiver, line, channel.Success ? "channel " + Channel[receiver - 1] : "ignored");
            }
        }
    }
}
