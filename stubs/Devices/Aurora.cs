// Stand-in for Aurora AV-over-IP receivers (decoders): each takes text messages ("join HDMI <encoder> display",
// "leave HDMI", "get remote_hostname"), keeps the encoder it is joined to and answers each message at once.
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Devices
{
    public class Aurora : Receivers
    {
        int open;

        public Aurora(int port, int receivers) : base("aurora", port, receivers)
        {
            Joined = new string[receivers];
        }

        /// <summary>The encoder each receiver is joined to (index receiver - 1), null for none.</summary>
        public string[] Joined { get; private set; }

        /// <summary>The connections open now (the driver closes each a second after it opened it).</summary>
        public int Open { get { return open; } }

        protected override void Converse(int receiver, NetworkStream stream)
        {
            Interlocked.Increment(ref open);
            try
            {
                var buffer = new byte[100];
                int length;
                while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    string message = Encoding.ASCII.GetString(buffer, 0, length).Trim();
                    string reply;
                    lock (this) reply = Answer(receiver, message);
                    Print("receiver {0} (127.0.0.{0}): {1} -> {2}", receiver, message, reply);
                    byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            finally
            {
                Interlocked.Decrement(ref open);
            }
        }

        string Answer(int receiver, string message)
        {
            Match join = Regex.Match(message, @"^join HDMI (\S+) display$");
            if (join.Success)
            {
                Joined[receiver - 1] = join.Groups[1].Value;
                return "joined " + Joined[receiver - 1];
            }
            if (message == "leave HDMI")
            {
                Joined[receiver - 1] = null;
                return "left";
            }
            if (message == "get remote_hostname") return "remote_hostname " + (Joined[receiver - 1] ?? "none");
            return "unknown command";
        }
    }
}
