// Stand-in for the processor's TCP client (Crestron.SimplSharp.CrestronSockets), over System.Net.Sockets.
using System;
using System.Net.Sockets;
using System.Threading;

namespace Crestron.SimplSharp.CrestronSockets
{
    public enum SocketErrorCodes { SOCKET_OK, SOCKET_OPERATION_PENDING, SOCKET_ALREADY_CONNECTED, SOCKET_NOT_CONNECTED }

    public enum SocketStatus { SOCKET_STATUS_NO_CONNECT, SOCKET_STATUS_CONNECTED, SOCKET_STATUS_SOCKET_NOT_EXIST }

    public delegate void TCPClientConnectCallbackEx(TCPClient client, object userObject);

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient client, SocketStatus status);

    /// <summary>
    /// A client of one server: connects (blocking, or on a thread with a callback when the attempt ends), sends, and
    /// receives blocking into IncomingDataBuffer, each bounded by SocketSendOrReceiveTimeOutInMs (0: no bound).
    /// </summary>
    public class TCPClient : IDisposable
    {
        readonly string host;
        readonly int port;
        readonly object gate = new object();
        Socket socket;
        SocketStatus status = SocketStatus.SOCKET_STATUS_NO_CONNECT;

        public TCPClient(string addressToConnectTo, int port, int bufferSize)
        {
            host = addressToConnectTo;
            this.port = port;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public TCPClient(IPEndPoint endPointToConnectTo, int bufferSize)
            : this(endPointToConnectTo.Address.ToString(), endPointToConnectTo.Port, bufferSize) { }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public byte[] IncomingDataBuffer { get; private set; }
        public int SocketSendOrReceiveTimeOutInMs { get; set; }
        public SocketStatus ClientStatus { get { return status; } }

        public SocketErrorCodes ConnectToServer()
        {
            lock (gate)
            {
                if (status == SocketStatus.SOCKET_STATUS_CONNECTED) return SocketErrorCodes.SOCKET_ALREADY_CONNECTED;
                var next = new Socket(SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    next.Connect(host, port);
                }
                catch (SocketException)
                {
                    next.Dispose();
                    return SocketErrorCodes.SOCKET_NOT_CONNECTED;
                }
                socket = next;
            }
            ChangeStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>Connects on a thread; the callback runs when the attempt ends, and ClientStatus tells how.</summary>
        public SocketErrorCodes ConnectToServerAsync(TCPClientConnectCallbackEx callback, object userObject)
        {
            if (status == SocketStatus.SOCKET_STATUS_CONNECTED) return SocketErrorCodes.SOCKET_ALREADY_CONNECTED;
            new Thread(() =>
            {
                ConnectToServer();
                callback(this, userObject);
            }) { IsBackground = true }.Start();
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            Socket current = socket;
            if (current == null || status != SocketStatus.SOCKET_STATUS_CONNECTED) return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            try
            {
                current.SendTimeout = SocketSendOrReceiveTimeOutInMs;
                current.Send(data, 0, length, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Drop();
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        /// <summary>The number of bytes received into IncomingDataBuffer; 0 on a timeout, and when the link is closed.</summary>
        public int ReceiveData()
        {
            Socket current = socket;
            if (current == null || status != SocketStatus.SOCKET_STATUS_CONNECTED) return 0;
            try
            {
                current.ReceiveTimeout = SocketSendOrReceiveTimeOutInMs;
                int received = current.Receive(IncomingDataBuffer);
                if (received == 0) Drop();
                return received;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                return 0;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                Drop();
                return 0;
            }
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            Drop();
            return SocketErrorCodes.SOCKET_OK;
        }

        public void Dispose()
        {
            Drop();
            status = SocketStatus.SOCKET_STATUS_SOCKET_NOT_EXIST;
        }

        void Drop()
        {
            Socket old;
            lock (gate)
            {
                old = socket;
                socket = null;
            }
            if (old == null) return;
            old.Dispose();
            ChangeStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
        }

        void ChangeStatus(SocketStatus next)
        {
            if (status == next) return;
            status = next;
            var change = SocketStatusChange;
            if (change != null) change(this, next);
        }
    }
}
