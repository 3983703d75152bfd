// Stand-in for a Sky Q box: the remote-control port over TCP (a short handshake, then 8-byte key packets, each
// pressed then released) and the status API over HTTP (GET /as/system/information, by default on port 9006). It keeps
// standby and the channel: the power key toggles standby, three digits tune a channel; it prints each key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Devices
{
    public class Sky : TcpStandIn
    {
        static readonly Dictionary<int, string> KeyNames = new Dictionary<int, string>
        {
            { 0, "power" }, { 1, "select" }, { 2, "back up" }, { 6, "channel up" }, { 7, "channel down" }, { 11, "guide" },
            { 16, "up" }, { 17, "down" }, { 18, "left" }, { 19, "right" }, { 64, "play/pause" }
        };

        readonly Status status;
        string entered = string.Empty;

        public Sky(int port, int httpPort, bool standby) : base("skyq", port)
        {
            status = new Status(this, httpPort);
            Standby = standby;
            Channel = "101";
        }

        /// <summary>True in standby; the box's own remote can change it too.</summary>
        public bool Standby { get; set; }

        public string Channel { get; private set; }

        public override void Start()
        {
            base.Start();
            status.Start();
        }

        public override void Dispose()
        {
            base.Dispose();
            status.Dispose();
        }

        /// <summary>The handshake: each step waits for the driver's answer, and the 24-byte one ends it.</summary>
        protected override void Converse(NetworkStream stream)
        {
            Write(stream, "SKY 000.001\n");
            if (Read(stream, 12) == null) return;
            Write(stream, "\u0001\u0001");
            if (Read(stream, 1) == null) return;
            Write(stream, "\0\0\0\0");
            if (Read(stream, 1) == null) return;
            Write(stream, new string('\0', 24));
            Print("handshake done");
            byte[] press;
            while ((press = Read(stream, 8)) != null)
            {
                byte[] release = Read(stream, 8);
                if (release == null) return;
                int code = (press[6] - 0xE0) * 16 + press[7];
                string hex = BitConverter.ToString(press);
                if (press[0] != 4 || press[1] != 1 || release[1] != 0 || !press.Skip(2).SequenceEqual(release.Skip(2)))
                    Print("unreadable key {0} / {1}", hex, BitConverter.ToString(release));
                else
                    lock (this) Print("{0} [{1}]{2}", KeyName(code), hex, Key(code));
            }
        }

        static string KeyName(int code)
        {
            string name;
            return code >= 48 && code <= 57 ? (code - 48).ToString() : KeyNames.TryGetValue(code, out name) ? name : "key " + code;
        }

        string Key(int code)
        {
            if (code == 0)
            {
                Standby = !Standby;
                return Standby ? " -> standby" : " -> on";
            }
            if (code < 48 || code > 57) return string.Empty;
            entered += (char)('0' + code - 48);
            if (entered.Length < 3) return " -> entering " + entered;
            Channel = entered;
            entered = string.Empty;
            return " -> channel " + Channel;
        }

        /// <summary>Exactly count bytes, or null when the link closes first.</summary>
        static byte[] Read(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            try { stream.ReadExactly(bytes, 0, count); }
            catch (EndOfStreamException) { return null; }
            return bytes;
        }

        /// <summary>The status API: activeStandby from the box's standby.</summary>
        sealed class Status : HttpStandIn
        {
            readonly Sky sky;

            public Status(Sky sky, int port) : base("skyq", port)
            {
                this.sky = sky;
            }

            protected override Tuple<int, string> Answer(HttpListenerRequest request, string body)
            {
                return sky.Information(request);
            }
        }

        Tuple<int, string> Information(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod != "GET" || path != "/as/system/information")
            {
                Print("{0} {1} -> 404", request.HttpMethod, path);
                return Tuple.Create(404, "{}");
            }
            bool standby = Standby;
            Print("GET {0} -> {1}", path, standby ? "standby" : "on");
            return Tuple.Create(200, "{\"activeStandby\":" + (standby ? "true" : "false") + "}");
        }
    }
}
