/*
 * Routes a Just Add Power source to a receiver by opening a short-lived TCP connection to that
 * receiver and sending a channel command. Configure stores the base address and port and creates
 * the lock. SendMethod derives the receiver's IP from the output number and starts an async
 * connect whose callback sends the command. It also arms a one-second timer that logs the outcome
 * and disposes the client and timer. Each route carries its own RouteRequest, so callbacks for
 * overlapping routes don't share state.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.RAD.Common.Transports;
using System.Text;

namespace midaLio
{
    /// <summary>
    /// Implement reliable streaming of messages to a specifc IP Address over TCP - single threaded to ensure ordering
    /// </summary>
    internal sealed class JustAddPowerTransport : ATransportDriver
    {

        /// <summary>
        /// Address of the receiver for output 1; other outputs are counted up from it.
        /// </summary>
        private IPAddress baseIpAddress;
        private int port;
        private long baseAddress;
        private CCriticalSection _criticalSection;

        // default constructor needed by Crestron
        public JustAddPowerTransport()
        {
        }

        public void Configure(IPAddress ipAddress, int port)
        {
            this.baseIpAddress = ipAddress;
            this.port = port;

            // calculate baseline INA
            var ip = this.baseIpAddress.GetAddressBytes();
            this.baseAddress = ((long)ip[0] << 24) + ((long)ip[1] << 16) + ((long)ip[2] << 8) + ip[3];

            // Must exist before SendMethod, which enters it; it serialises route setup across
            // callers.
            this._criticalSection = new CCriticalSection();    // provides us with inter-driver sync
        }

        /// <summary>
        /// Reopens a socket using callback method to get around CloseSocket issue
        /// </summary>
        /// <param name="state"></param>
        private void _disconnectTimerCallback(object state)
        {

            // The request object handed to the timer when it was created, so this callback cleans
            // up only its own route's client.
            RouteRequest info = state as RouteRequest;

            // let the main thread know that the connection needs to be restablished
            if (!info.Connected)
            {
                this.Log("JustAddPower: Transport timeout switching '" + info.Input + "' to '" + info.Output + "' at " + info.Address.ToString());
                // don't dispose until RS/AMP return control to the main calling thread properly...
            }
            else
            {
                this.Log("JustAddPower: Transport successful switch for: '" + info.Input + "' to '" + info.Output + "' at " + info.Address.ToString());
            }

            // Cleanup runs whether or not the send succeeded, so each connection lasts about the
            // one second the timer allows.
            this.disposeOfTCPClient(info);
            this.disposeOfTimer(info);
        }

        /// <summary>
        /// Force dispose
        /// </summary>
        private void disposeOfTCPClient(RouteRequest info)
        {
            if (info.Client != null)
            {
                // Disconnects before disposing. Nulling the field lets a later cleanup pass on the
                // same request skip it.
                info.Client.DisconnectFromServer();
                info.Client.Dispose();
                info.Client = null;
            }
        }

        /// <summary>
        /// Dispose of Timer
        /// </summary>
        private void disposeOfTimer(RouteRequest info)
        {
            if (info.Timer != null)
            {
                info.Timer.Dispose();
                info.Timer = null;
            }
        }



        public override void SendMethod(string method, object[] parameters)
        {
            if (method == "simpleroute")
            {
                // Unboxing casts, so the parameters must be boxed ints, as the protocol's route
                // command builds them.
                int inputNumber = (int)parameters[0];
                int outputNumber = (int)parameters[1];

                try
                {
                    // get critical session
                    this._criticalSection.Enter();

                    long receiverAddress = this.baseAddress + outputNumber - 1;
                    // Unpacks the number back into octets; each byte cast keeps only the low eight
                    // bits.
                    byte[] ip = new byte[4] { (byte)(receiverAddress >> 24), (byte)(receiverAddress >> 16), (byte)(receiverAddress >> 8), (byte)receiverAddress };
                    IPAddress address = new IPAddress(ip);
                    IPEndPoint remoteEndpoint = new IPEndPoint(address, this.port);

                    RouteRequest info = new RouteRequest() { Input = inputNumber, Output = outputNumber, Address = address };
                    info.Client = new TCPClient(remoteEndpoint, 100);

                    // Armed before the connect starts, so the request is cleaned up even if the
                    // connect callback never fires.
                    info.Timer = new CTimer(this._disconnectTimerCallback, info, 1000);
                    SocketErrorCodes error = info.Client.ConnectToServerAsync(new TCPClientConnectCallbackEx(this.onClientConnect), info); // sends Simple Route command once connected
                    // Any result other than OK or already-connected is handled as a failed
                    // connect. The client and timer are released at once and nothing is sent.
                    if (error != SocketErrorCodes.SOCKET_OK && error != SocketErrorCodes.SOCKET_ALREADY_CONNECTED)
                    {
                        // close connection and reopen timer if failed
                        this.disposeOfTCPClient(info);
                        this.disposeOfTimer(info);

                        CrestronConsole.PrintLine("JustAddPower: Transport cannot connect to receiver '" + outputNumber + "' at " + address.ToString() + ": " + error);

                    }

                }
                catch (Exception e)
                {
                    this.Log("JustAddPower: Transport exception: " + e.Message);
                }
                finally
                {
                    // release critical section, done sending
                    this._criticalSection.Leave();
                }
            }
        }



        /// <summary>
        /// Send route command to client
        /// </summary>
        /// <param name="client"></param>
        /// <param name="userObject"></param>
        private void onClientConnect(TCPClient client, object userObject)
        {
            // Reports connected on any successful connect, before the command has been sent.
            this.IsConnected = true;
            this.ConnectionChanged(this.IsConnected);

            RouteRequest info = userObject as RouteRequest;
            // Reset so the timer logs a timeout unless the send below succeeds.
            info.Connected = false;
            client.SocketSendOrReceiveTimeOutInMs = 1000;
            SocketErrorCodes error;
            byte[] data;
            // The input number becomes the receiver's channel, so input 4 sends "channel 4"
            // followed by CR LF.
            string message = string.Format("channel {0}\r\n", info.Input);

            data = Encoding.ASCII.GetBytes(message);
            error = client.SendData(data, data.Length);
            if (error != SocketErrorCodes.SOCKET_OK)
            {
                this.IsConnected = false;
                this.ConnectionChanged(this.IsConnected);
                CrestronConsole.PrintLine("JustAddPower: Transport cannot send to receiver '" + info.Output + "' at " + info.Address.ToString() + ": " + error);
                this.Log("JustAddPower: Transport cannot send to receiver '" + info.Output + "' at " + info.Address.ToString() + ": " + error);
                return;
            }

            info.Connected = true;
        }

        public override void Start()
        {
            try
            {
                // Sends one real route at start-up, input 1 to output 1. A failure here is logged,
                // not thrown.
                this.SendMethod("simpleroute", new object[] { 1, 1 });
            }
            catch (Exception e)
            {
                this.Log("Exception during start up: " + e.Message);
            }
        }

        public override void Stop()
        {
            try
            {
                // No socket is held between routes, so stopping only reports the state.
                this.IsConnected = false;
                this.ConnectionChanged(this.IsConnected);
            }
            catch (Exception e)
            {
                this.Log("Exception during shutdown: " + e.Message);
            }
        }

        // class for storing temporary data used by callback
        private sealed class RouteRequest
        {
            public int Input;
            public int Output;
            public IPAddress Address;
            public TCPClient Client;
            public CTimer Timer;
            /// <summary>
            /// Set by the connect callback only after the send succeeds; the timer callback reads
            /// it to choose its log line.
            /// </summary>
            public bool Connected;
        }

    }
}
