// Stand-in for a FutureAutomation drape or lift unit on a serial line, reached over TCP as through a serial-to-network
// adapter: CR-terminated commands "fa_<x>", each answered "FA:ACK" + CR when the unit knows it and "FA:NAK" + CR when
// not. Its keypad (Press, or lines typed at the console) sends the same answers down the line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace Devices
{
    public class FutureAutomation : TcpStandIn
    {
        static readonly string[] Slots = { "a", "b", "c", "d", "e", "f", "preset" };
        readonly Dictionary<string, string> memories = Slots.ToDictionary(s => s, s => "out");
        readonly List<NetworkStream> lines = new List<NetworkStream>();

        public FutureAutomation(int port) : base("futureautomation", port)
        {
            Position = "in";
            Memory = "a";
        }

        /// <summary>Where the drape is: out, in, left or right.</summary>
        public string Position { get; private set; }

        /// <summary>The memory slot last recalled, which store saves to.</summary>
        public string Memory { get; private set; }

        protected override void Converse(NetworkStream stream)
        {
            lock (lines) lines.Add(stream);
            Print("line open; position {0}, memory {1}", Position, Memory);
            try
            {
                string command;
                while ((command = ReadUntil(stream, "\r")) != null)
                {
                    string answer = Answer(command.Trim(), "line");
                    lock (lines) Write(stream, answer);
                }
            }
            finally
            {
                lock (lines) lines.Remove(stream);
            }
        }

        /// <summary>A key of the unit's own keypad ("out", "a", ...): the unit answers down the line as to a command.</summary>
        public void Press(string key)
        {
            string answer = Answer("fa_" + key, "keypad");
            lock (lines)
                foreach (NetworkStream line in lines)
                {
                    try { Write(line, answer); }
                    catch (IOException) { }
                }
        }

        /// <summary>Keypad keys typed at the console.</summary>
        protected override void Typed(string line)
        {
            Press(line.ToLowerInvariant());
        }

        /// <summary>Moves the unit as the command says; its answer with the CR.</summary>
        string Answer(string command, string from)
        {
            bool known;
            lock (this) known = Run(command.StartsWith("fa_") ? command.Substring(3) : null);
            string answer = known ? "FA:ACK" : "FA:NAK";
            Print("{0} {1} -> {2}; position {3}, memory {4}", from, command, answer, Position, Memory);
            return answer + "\r";
        }

        bool Run(string action)
        {
            switch (action)
            {
                case "out": case "in": case "left": case "right":
                    Position = action;
                    return true;
                case "stop":
                    return true;
                case "home":
                    Position = "in";
                    return true;
                case "store":
                    memories[Memory] = Position;
                    return true;
            }
            if (action == null || !memories.ContainsKey(action)) return false;
            Memory = action;
            Position = memories[action];
            return true;
        }
    }
}
