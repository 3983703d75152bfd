// Stand-in for the processor's plain TCP transport, for drivers that have none of their own; over System.Net.Sockets.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.Transports
{
    /// <summary>Connects on Start, sends the command text as it is, hands received text to DataHandler.</summary>
    public class TcpTransport : ATransportDriver
    {
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        readonly IPAddress address;
        readonly int port;
        TcpClient client;

        public TcpTransport(IPAddress address, int port)
        {
            this.address = address;
            this.port = port;
            IsEthernetTransport = true;
        }

        public override void Start()
        {
            Stop();
            var connecting = new TcpClient();
            try
            {
                if (!connecting.ConnectAsync(address, port).Wait(5000)) throw new TimeoutException("no answer in 5 s");
            }
            catch (Exception e)
            {
                connecting.Dispose();
                ErrorLog.Error("TcpTransport: cannot connect to {0}:{1}: {2}", address, port, (e.InnerException ?? e).Message);
                return;
            }
            client = connecting;
            IsConnected = true;
            new Thread(() => Receive(connecting)) { IsBackground = true }.Start();
        }

        public override void Stop()
        {
            TcpClient closing = client;
            client = null;
            if (closing != null) closing.Dispose();
            IsConnected = false;
        }

        public override void SendMethod(string command, params object[] parameters)
        {
            TcpClient sending = client;
            if (sending == null)
            {
                ErrorLog.Warn("TcpTransport: not connected, dropped {0}", command.Trim());
                return;
            }
            try
            {
                byte[] bytes = Latin1.GetBytes(command);
                sending.GetStream().Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                ErrorLog.Error("TcpTransport: send failed: {0}", e.Message);
                Closed(sending);
            }
        }

        void Receive(TcpClient receiving)
        {
            var buffer = new byte[4096];
            int read;
            while (true)
            {
                try { read = receiving.GetStream().Read(buffer, 0, buffer.Length); }
                catch (Exception) { break; }
                if (read <= 0) break;
                try { DataHandler(Latin1.GetString(buffer, 0, read)); }
                catch (Exception e) { ErrorLog.Error("TcpTransport: the driver failed on received data: {0}", e); }
            }
            Closed(receiving);
        }

        /// <summary>The connection ended: reported unless the transport has moved on to another one.</summary>
        void Closed(TcpClient closed)
        {
            if (Interlocked.CompareExchange(ref client, null, closed) != closed) return;
            closed.Dispose();
            IsConnected = false;
        }
    }
}
