// Stand-in for a JVC D-ILA projector: TCP with the PJ_OK / PJREQ / PJACK handshake (no password, or the network
// password plain or hashed), then frames of '!' (operation) or '?' (query), 0x89 0x01, a two-letter command, data and
// 0x0A. It keeps power (standby, warming, on, cooling) and input, acknowledges each command and answers the queries
// from that state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Devices
{
    public class Jvc : TcpStandIn
    {
        const string Unit = "\u0089\u0001";
        /// <summary>How long warming up and cooling down last.</summary>
        const int TransitionMs = 3000;
        static readonly Dictionary<string, string> PowerNames = new Dictionary<string, string> { { "0", "standby" }, { "1", "on" }, { "2", "cooling" }, { "3", "warming" } };
        static readonly Dictionary<string, string> KeyNames = new Dictionary<string, string>
        {
            { "732E", "Menu" }, { "734D", "Info" }, { "732F", "Enter" }, { "7301", "Up" }, { "7302", "Down" }, { "7336", "Left" }, { "7334", "Right" }
        };

        readonly string password;
        readonly int idleMs;
        string power = "0";
        DateTime changed;

        /// <param name="password">The network password; empty for none.</param>
        /// <param name="idleMs">A link without a command for this long is closed; 0 never.</param>
        public Jvc(int port, string password, int idleMs) : base("jvc", port)
        {
            this.password = password ?? string.Empty;
            this.idleMs = idleMs;
            Input = "6";
        }

        /// <summary>The input character: 6 HDMI 1, 7 HDMI 2.</summary>
        public string Input { get; private set; }

        /// <summary>standby, warming, on or cooling.</summary>
        public string Power
        {
            get { lock (this) { Settle(); return PowerNames[power]; } }
        }

        protected override void Converse(NetworkStream stream)
        {
            Write(stream, "PJ_OK");
            var buffer = new byte[128];
            int count = stream.Read(buffer, 0, buffer.Length);
            string request = Encoding.UTF8.GetString(buffer, 0, count);
            string kind = request == "PJREQ" ? "no password" : request == "PJREQ_" + Hash(password) ? "hashed password" :
                request == "PJREQ_" + Padded(password) ? "plain password" : null;
            if (kind == null || (kind == "no password") != (password.Length == 0))
            {
                Print("{0} refused: wrong network password, link closed", request.StartsWith("PJREQ_") ? "PJREQ_" : request);
                return;
            }
            Print("PJREQ with {0} accepted", kind);
            Write(stream, "PJACK");
            if (idleMs > 0) stream.ReadTimeout = idleMs;
            while (true)
            {
                string frame;
                try { frame = ReadUntil(stream, "\n"); }
                catch (IOException)
                {
                    Print("no command for {0} ms, link closed", idleMs);
                    return;
                }
                if (frame == null) return;
                string reply = Answer(frame);
                if (reply != null) Write(stream, reply);
            }
        }

        string Answer(string frame)
        {
            if (frame.Length < 5 || (frame[0] != '!' && frame[0] != '?') || frame.Substring(1, 2) != Unit)
            {
                Print("unreadable frame {0}", frame);
                return null;
            }
            string command = frame.Substring(3, 2), data = frame.Substring(5);
            string ack = "\u0006" + Unit + command + "\n";
            lock (this)
            {
                Settle();
                if (frame[0] == '?')
                {
                    string value = command == "PW" ? power : command == "IP" ? Input : null;
                    if (value == null)
                    {
                        Print("?{0}: unknown query", command);
                        return null;
                    }
                    Print("?{0} -> {1}", command, command == "PW" ? value + " (" + PowerNames[value] + ")" : value);
                    return ack + "@" + Unit + command + value + "\n";
                }
                if (command == "PW" && data == "1" && power == "0") Change("3");
                else if (command == "PW" && data == "0" && (power == "1" || power == "3")) Change("2");
                else if (command == "IP") Input = data;
                else if (command != "PW" && command != "RC")
                {
                    Print("!{0}: unknown command", command);
                    return null;
                }
                string key;
                Print("{0}{1}{2} -> power {3}, input {4}", command, data, command == "RC" ? " (" + (KeyNames.TryGetValue(data, out key) ? key : "unknown key") + ")" : "",
                    PowerNames[power], Input);
                return ack;
            }
        }

        void Change(string state)
        {
            power = state;
            changed = DateTime.UtcNow;
        }

        /// <summary>Warming ends in on and cooling in standby once their time is over.</summary>
        void Settle()
        {
            if ((power == "3" || power == "2") && (DateTime.UtcNow - changed).TotalMilliseconds >= TransitionMs) power = power == "3" ? "1" : "0";
        }

        static string Padded(string text)
        {
            return text.Length < 10 ? text + new string('\0', 10 - text.Length) : text.Substring(0, 10);
        }

        static string Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text + "JVCKWPJ")));
        }
    }
}
