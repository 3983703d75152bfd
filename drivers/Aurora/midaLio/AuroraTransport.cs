/*
 * Carries each command to one receiver over a short-lived TCP connection. Initialize stores the
 * base address as a number. SendMethod adds rx index minus one to that number, connects, sends the
 * command text as ASCII, then reads one reply and logs it. Only one exchange runs at a time: the
 * client field marks a busy connection, and a one-second timer started with it logs success or
 * timeout and tears the client down. SendRequest reports the link as up or down according to
 * whether the send succeeded. Initialize must run before Start or SendMethod, since both use the
 * stored address and port.
 */
namespace midaLio
{
    using System;
    using Crestron.RAD.Common;
    using Crestron.RAD.Common.BasicDriver;
    using Crestron.RAD.Common.Interfaces;
    using Crestron.RAD.Common.Transports;

    using Crestron.SimplSharp;
    using Crestron.SimplSharp.CrestronSockets;
    using Zenvatix.SimplSharp.Logging;
    using Newtonsoft.Json;
    using System.Text;



    internal sealed class AuroraTransport : ATransportDriver
    {
        public AuroraTransport()
        {
        }

        /// <summary>
        /// Bundles the indexes, receiver address and command of one exchange; it is handed to the
        /// timer as its state, so the callback can log which route finished.
        /// </summary>
        public sealed class RouteRequest
        {
            [JsonProperty("TxIndex")]
            public int TxIndex { get; set; }

            [JsonProperty("RxIndex")]
            public int RxIndex { get; set; }

            [JsonProperty("RxAddr")]
            public IPAddress RxAddress { get; set; }

            [JsonProperty("command")]
            public string Command { get; set; }
        }

        private IPAddress baseIpAdd;
        private int tcpPort;
        /// <summary>
        /// The base IPv4 address as one number, first octet highest, so that receiver addresses can
        /// be made by addition.
        /// </summary>
        private long ipStart;

        private CTimer catchAllTimer;
        private TCPClient client;
        /// <summary>
        /// Set only by a successful send; the timer callback reads it to choose between the success
        /// log and the timeout log.
        /// </summary>
        private bool msgOK;

        public void Initialize(IPAddress baseIpAdd, int tcpPort)
        {
            this.baseIpAdd = baseIpAdd;
            this.tcpPort = tcpPort;
            var ipbytes = this.baseIpAdd.GetAddressBytes();
            // The octets a.b.c.d become a×2^24 + b×2^16 + c×2^8 + d; long keeps the result
            // positive when the first octet is above 127.
            ipStart = ((long)ipbytes[0] << 24) + ((long)ipbytes[1] << 16) + ((long)ipbytes[2] << 8) + ipbytes[3];

            DebugLog.OblavoLog(Log, "Aurora", "Transport", "Initialize - base IP = {0}, port = {1}", baseIpAdd, tcpPort);
        }

        private void TimerCallback(object userSpecific)
        {
            var request = userSpecific as RouteRequest;

            if (msgOK == false)
            {
                DebugLog.OblavoLog(Log, "Aurora", "Transport", "timeout switching:" + request.TxIndex.ToString() + "' to '" + request.RxIndex.ToString() + "' at " + request.RxAddress.ToString());
            }
            else
            {
                DebugLog.OblavoLog(Log, "Aurora", "Transport", "successful switch for: '" + request.TxIndex.ToString() + "' to '" + request.RxIndex.ToString() + "' at " + request.RxAddress.ToString());
            }

            // Clearing both lets the next SendMethod find client null and start a new exchange.
            DisconnectClient();
            DisposeTimer();

        }

        private void DisconnectClient()
        {
            if (!(client == null))
            {
                client.DisconnectFromServer();
                client.Dispose();
                // Setting the field to null is what lets SendMethod accept the next route.
                client = null;
            }
        }

        private void DisposeTimer()
        {
            if (!(catchAllTimer == null))
            {
                catchAllTimer.Dispose();
                catchAllTimer = null;
            }
        }

        /// <summary>
        /// methodParams must hold two ints: [0] is read as txIndex and [1] as rxIndex. Anything
        /// else throws, and the catch below only logs it.
        /// </summary>
        public override void SendMethod(string methodName, params object[] methodParams)
        {
            try
            {
                var txIndex = (int) methodParams[0];
                var rxIndex = (int) methodParams[1];

                DebugLog.OblavoLog(Log, "Aurora", "Transport", "Routing info, unit {0} to {1}", rxIndex, txIndex);

                // A client that is still present means an earlier exchange has not finished. This
                // request is dropped, not queued.
                if (client != null)
                {
                    DebugLog.OblavoLog(Log, "Aurora", "Transport", "! Cannot send command to unit {0}", rxIndex);
                    return;
                }

                // If the base ends in octet 250 and rxIndex is 10, the sum 259 carries into the
                // third octet, leaving 3 as the last one. An rxIndex of 0 points one address below
                // the base.
                var ipOct = ipStart + (rxIndex - 1);
                // Each cast keeps the low 8 bits of the shifted value, which splits the number
                // back into four octets.
                var ipAdd = new IPAddress(new[] { (byte)(ipOct >> 24), (byte)(ipOct >> 16), (byte)(ipOct >> 8), (byte)ipOct });
                var remote = new IPEndPoint(ipAdd, tcpPort);

                var request = new RouteRequest() {
                    RxIndex = rxIndex,
                    TxIndex = txIndex,
                    RxAddress = ipAdd,
                    Command = methodName
                };

                // The second argument is the client's buffer size. The send path below uses its own
                // reference, since the timer may let the field go while a send or read still runs.
                var tcpClient = client = new TCPClient(remote, 100);

                // Started before connecting, so the client is cleaned up even if the send path
                // stalls. The flag is reset first, so a connect that outlasts the timer is not
                // logged as a success.
                msgOK = false;
                catchAllTimer = new CTimer(TimerCallback, request, 1000);

                DebugLog.OblavoLog(Log, "Aurora", "Transport", "connecting to {0} at {1}", rxIndex, ipAdd.ToString());

                var err = tcpClient.ConnectToServer();
                // An already-connected socket is accepted as a success.
                if (err != SocketErrorCodes.SOCKET_OK && err != SocketErrorCodes.SOCKET_ALREADY_CONNECTED)
                {
                    // Disposing the timer here as well means its callback never logs this failed
                    // attempt.
                    DisconnectClient();
                    DisposeTimer();
                    DebugLog.OblavoLog(Log, "Aurora", "Transport", "cannot connect to receiver '" + rxIndex.ToString() + "' at " + ipAdd.ToString() + ": " + err.ToString());
                    return;
                }

                SendRequest(tcpClient, request);

                // The reply is decoded as UTF-8 and only logged; nothing parses it.
                tcpClient.ReceiveData();
                var reply = Encoding.UTF8.GetString(tcpClient.IncomingDataBuffer);
                DebugLog.OblavoLog(Log, "Aurora", "Transport", "Sent to data Handler = {0}", reply);
            }
            catch (Exception e)
            {
                // Every failure in this method ends here as a log line, including parameters that
                // are missing or of the wrong type.
                DebugLog.OblavoLog(Log, "Aurora", "Transport", "exception: " + e.Message);
            }
        }

        /// <summary>
        /// The send result decides the reported link state: a failed send marks the transport
        /// disconnected, and a good send marks it connected and sets msgOK for the timer.
        /// </summary>
        private void SendRequest(TCPClient myTCPClient, object userSpecific)
        {
            var request = userSpecific as RouteRequest;
            var command = request.Command;

            DebugLog.OblavoLog(Log, "Aurora", "Transport", "connected to '" + request.RxIndex.ToString() + "' at " + request.RxAddress.ToString() + " & Command = " + command);
            // Cleared again before sending, so that only this send can set it.
            msgOK = false;
            // Each send or receive on this client gets 1000 ms, the same span as the cleanup
            // timer.
            myTCPClient.SocketSendOrReceiveTimeOutInMs = 1000;

            // No terminator is added here, because AuroraProtocol has already appended CR LF.
            var bytes = Encoding.ASCII.GetBytes(command);
            var err = myTCPClient.SendData(bytes, bytes.Length);
            DebugLog.OblavoLog(Log, "Aurora", "Transport", "sending '" + command + "'");

            if (err != SocketErrorCodes.SOCKET_OK)
            {
                IsConnected = false;
                ConnectionChanged(IsConnected);
                DebugLog.OblavoLog(Log, "Aurora", "Transport", "cannot send to receiver " + request.RxIndex.ToString() + " at " + request.RxAddress.ToString() + ": " + err.ToString());
            }
            else
            {
                IsConnected = true;
                ConnectionChanged(IsConnected);
                msgOK = true;
                DebugLog.OblavoLog(Log, "Aurora", "Transport", command + "' sent to '" + request.RxIndex.ToString() + "' at " + request.RxAddress.ToString());
            }
        }

        /// <summary>
        /// Reports connected at once, then probes one receiver: indexes 1 and 1 give offset 0,
        /// which is the base address itself.
        /// </summary>
        public override void Start()
        {
            IsConnected = true;
            ConnectionChanged(IsConnected);

            try
            {
                SendMethod("get remote_hostname", 1, 1);
            }
            catch (Exception e)
            {
                DebugLog.OblavoLog(Log, "Aurora", "Transport", "Exception during start up: " + e.Message);
            }
        }

        /// <summary>
        /// Only reports disconnected. An exchange in progress is left to its timer.
        /// </summary>
        public override void Stop()
        {
            try
            {
                IsConnected = false;
                ConnectionChanged(IsConnected);
            }
            catch (Exception e)
            {
                DebugLog.OblavoLog(Log, "Aurora", "Transport", "Exception during shutdown: " + e.Message);
            }
            
        }
    }
}
