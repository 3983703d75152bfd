// Stand-in devices: the small servers on loopback that answer the drivers as the real devices would.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Devices
{
    public abstract class StandIn : IDisposable
    {
        protected StandIn(string name, int port)
        {
            Name = name;
            Port = port;
        }

        public string Name { get; private set; }
        public int Port { get; private set; }

        /// <summary>Raised with each line the stand-in prints, so that tests can read it.</summary>
        public event Action<string> Printed;

        public abstract void Start();

        /// <summary>Reads the lines typed at the stand-in's console, on a thread of their own, and hands each to Typed.</summary>
        public StandIn ControlledBy(TextReader input)
        {
            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) Typed(line.Trim());
            }) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>A line typed at the console: what the device does when it is handled by hand.</summary>
        protected virtual void Typed(string line) { }

        public abstract void Dispose();

        protected void Print(string format, params object[] args)
        {
            string line = Name + ": " + (args.Length > 0 ? string.Format(format, args) : format);
            Console.WriteLine(line);
            var printed = Printed;
            if (printed != null) printed(line);
        }

        /// <summary>A loopback port that is free now.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>An HTTP device: each request is answered from the device's state by Answer.</summary>
    public abstract class HttpStandIn : StandIn
    {
        readonly HttpListener listener = new HttpListener();

        protected HttpStandIn(string name, int port) : base(name, port)
        {
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public override void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            listener.Close();
        }

        /// <summary>The status code and body that answer a request.</summary>
        protected abstract Tuple<int, string> Answer(HttpListenerRequest request, string body);

        protected virtual string ContentType { get { return "application/json"; } }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // A request still being served when the stand-in is disposed ends there.
                new Thread(() => { try { Serve(context); } catch (Exception) when (!listener.IsListening) { } }) { IsBackground = true }.Start();
            }
        }

        void Serve(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Tuple<int, string> answer;
            lock (this) answer = Answer(context.Request, body);
            byte[] bytes = Encoding.UTF8.GetBytes(answer.Item2 ?? string.Empty);
            context.Response.StatusCode = answer.Item1;
            context.Response.ContentType = ContentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>True when the request carries Basic credentials for this user and password.</summary>
        protected static bool Authorized(HttpListenerRequest request, string user, string password)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            string expected = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(user + ":" + password));
            return header == expected;
        }
    }

    /// <summary>A TCP device: each connection is served on its own thread by Converse.</summary>
    public abstract class TcpStandIn : StandIn
    {
        readonly TcpListener listener;

        protected TcpStandIn(string name, int port) : this(name, IPAddress.Loopback, port) { }

        protected TcpStandIn(string name, IPAddress address, int port) : base(name, port)
        {
            listener = new TcpListener(address, port);
        }

        public override void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            listener.Stop();
        }

        /// <summary>Serves one connection until either side closes it.</summary>
        protected abstract void Converse(NetworkStream stream);

        void Listen()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() =>
                {
                    using (client)
                    {
                        try { Converse(client.GetStream()); }
                        catch (IOException) { }
                        catch (ObjectDisposedException) { }
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>The text up to the terminator (left out), or null when the connection closes first.</summary>
        protected static string ReadUntil(NetworkStream stream, string terminator)
        {
            var text = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                text.Append((char)b);
                if (text.Length >= terminator.Length && text.ToString(text.Length - terminator.Length, terminator.Length) == terminator)
                    return text.ToString(0, text.Length - terminator.Length);
            }
            return null;
        }

        protected static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
