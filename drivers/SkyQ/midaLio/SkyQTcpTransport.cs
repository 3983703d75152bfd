using System;
using System.Text;
using Crestron.SimplSharp;									// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;
using Crestron.RAD.Common.Transports;						// For ATransportDriver
using Crestron.RAD.Common.Interfaces;						// For Interfaces
using Newtonsoft.Json;

namespace midaLio
{
    /// <summary>
    /// Transport that owns the single TCP link to the box, its reconnection timer and the key-press
    /// send sequence.
    /// </summary>
    internal sealed class SkyQTcpTransport : ATransportDriver
    {
        #region Constructor

        internal SkyQTcpTransport()
        {
            // Configure for TCP communications
            IsEthernetTransport = true;

            // Create the rx buffer
            rxData = new byte[bufferSize];
        }

        #endregion // Constructor

        #region Fields

        // The client (TCP Server) IP Address/Port
        private string serverIp;
        private int serverPort;

        // The client socket being used by this transport
        private TCPClient TClient;

        // The receiving data buffer size
        private const int bufferSize = 1024;

        // Receive timeout is how long the client will wait for the server to respond
        // The TX count is the number of bytes sent back to the box during the handshake
        private int rxTimeout = 1000; private int txCount = 12;

        // Buffer for receiving data
        private byte[] rxData;

        // The reconnection timer
        private CTimer CommsRestoreTimer;

        // To encode the outbound strings
        private static readonly Encoding Encoding = Encoding.GetEncoding("iso-8859-1");

        // The number of bytes to send to the server (a full string)
        private int bytesToSend = 12;

        // Use a critical section to prevent reentrancy
        private CCriticalSection CriticalSection = new CCriticalSection();
        #endregion // Fields

        #region Methods

        /// <summary>
        /// Return the status of the TCP client
        /// </summary>
        /// <returns></returns>
        private SocketStatus ClientStatus()
        {
            // Before the first Connect there is no client, so callers see the socket as not
            // existing rather than getting a null reference.
            if (TClient == null) return SocketStatus.SOCKET_STATUS_SOCKET_NOT_EXIST;
            return TClient.ClientStatus;
        }

        /// <summary>
        /// Set the comms params for the Sky box
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="port"></param>
        internal void SetEndpoint(string hostname, int port)
        {
            serverIp = hostname;
            serverPort = port;
        }

        /// <summary>
        /// Start the reconnection timer. Each time it expires we check the comms link
        /// to the box and reconnect if it has been lost
        /// </summary>
        private void StartCommsRestoreTimer()
        {
            // Stopping first means repeated Connect calls never leave more than one timer running.
            StopCommsRestoreTimer();
            // The first check runs 10000 ms after start and then every 10000 ms until Disconnect
            // stops it.
            CommsRestoreTimer = new CTimer(CommsRestoreTimerCallback, null, 10000, 10000);
        }

        /// <summary>
        /// Stop the reconnection timer
        /// </summary>
        private void StopCommsRestoreTimer()
        {
            if (CommsRestoreTimer != null)
            {
                CommsRestoreTimer.Stop();
                CommsRestoreTimer.Dispose();
                CommsRestoreTimer = null;
            }
        }

        /// <summary>
        /// The call back that is run when the reconnection timer expires
        /// </summary>
        /// <param name="userSpecific"></param>
        private void CommsRestoreTimerCallback(object userSpecific)
        {
            // Reconnects only when the link is down; a connected socket is left alone.
            if ((TClient == null) || (TClient.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED))
            {
                // We aren't connected, so force a reconnect
                Debug("Sky re-connection attempt...");
                if (!Connect())
                {
                    Debug("Unable to connect to SkyQ");
                }
            }
        }

        /// <summary>
        /// Connect to the Sky box
        /// </summary>
        /// <returns>Bool as to whether the connection was successful or not</returns>
        internal bool Connect()
        {
            var success = false;
            // Resets the handshake reply length so a reconnect starts with the full 12-byte reply.
            txCount = 12;
            // The timer starts before the attempt, so a failed connect is retried ten seconds
            // later.
            StartCommsRestoreTimer();

            try
            {
                // Is there an existing client?
                if (TClient != null)
                {
                    // Remove status monitoring; we don't need it at this point since we are closing/disposing the client
                    TClient.SocketStatusChange -= TcpClientSocketStatusChange;
                    // Unhooking the handler first keeps the old client's closing status from being
                    // logged as a fresh disconnect.
                    TClient.Dispose();
                    TClient = null;
                }

                // Create a new client
                try
                {
                    TClient = new TCPClient(serverIp, serverPort, bufferSize);
                    TClient.SocketStatusChange += TcpClientSocketStatusChange;

                    // Bounds each blocking receive in Handshake to rxTimeout (1000 ms), so a
                    // silent box ends the handshake loop with a zero-byte read.
                    TClient.SocketSendOrReceiveTimeOutInMs = rxTimeout;

                }
                catch (Exception error)
                {
                    Debug("Creation of new client failed : {0}", error.Message);
                    // Returns false, but the restore timer is already running and will retry.
                    return false;
                }

                var err = SocketErrorCodes.SOCKET_OK;

                // If we're not already connected, connect now
                if (ClientStatus() != SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    // Attempt to connect to the server using the provided IP Address and Port
                    err = TClient.ConnectToServer();
                    if (err != SocketErrorCodes.SOCKET_OK)
                    {
                        Debug("Unable to connect to the box at '{0}' on port '{1}'", serverIp, serverPort);
                    }
                    else
                    {
                        // Send the handshake after connecting
                        if (Handshake())
                        {
                            success = true;
                        }
                        else
                        {
                            Debug("Handshake FAILED. Socket status: '{0}'", ClientStatus());
                        }
                    }
                }
                else
                {
                    // If we were already connected, resending the handshake won't be
                    // appropriate - we should just mark the connection as successful
                    success = true;
                }
            }
            catch (Exception error)
            {
                Debug("Connection error : {0}", error.Message);
            }

            return success;
        }

        /// <summary>
        /// What happens when the TCP client status changes is determined here
        /// </summary>
        /// <param name="client"></param>
        /// <param name="status"></param>
        private void TcpClientSocketStatusChange(TCPClient client, SocketStatus status)
        {
            if (status == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                Debug("Sky has connected");
            }
            else
            {
                Debug("Sky has disconnected: " + status);
            }
        }

        /// <summary>
        /// Disconnect from the server
        /// </summary>
        internal SocketErrorCodes Disconnect()
        {
            StopCommsRestoreTimer();

            try
            {
                // Throws, and the catch reports a pending operation, when Disconnect runs before
                // any client exists.
                return TClient.DisconnectFromServer();
            }
            catch (Exception error)
            {
                Debug("Socket failed to disconnect : {0}", error.Message);

                return SocketErrorCodes.SOCKET_OPERATION_PENDING;
            }
        }

        /// <summary>
        /// Receive data from the server
        /// </summary>
        /// <returns>Int with the amount of bytes received</returns>
        private int Rx()
        {
            var bytes = 0;
            try
            {
                bytes = TClient.ReceiveData();
                // rxData is replaced by the client's own buffer, so Handshake echoes back what the
                // box just sent.
                rxData = TClient.IncomingDataBuffer;
            }
            catch (Exception error)
            {
                Debug("Error receiving data from endpoint: {0}", error.Message);
            }
            return bytes;
        }

        /// <summary>
        /// Handshake with the host. Connect() will call this
        /// </summary>
        /// <returns>Bool as to whether or not the handshake was successful</returns>
        private bool Handshake()
        {
            var bytes = 0;

            // Receive the server responses until the handshake is complete
            do
            {
                bytes = Rx();

                try
                {
                    // Handshake failed
                    if (bytes == 0)
                    {
                        Debug("Socket timeout connecting to '{0}'", serverIp);
                    }
                    else if (bytes < 0)
                    {
                        Debug("Socket failed to connect to the server at '{0}'", serverIp);
                    }
                    else if (bytes < 24)
                    {
                        // Replies shorter than 24 bytes are handshake steps: the first is answered
                        // with 12 bytes of what was received, every later one with 1 byte.
                        TClient.SendData(rxData, txCount);
                        // After the first reply, send back 1 byte at a time
                        txCount = 1;
                    }
                    else
                    {
                        // If we're here, we're connected and ready to send commands
                        return true;
                    }
                }
                catch (Exception error)
                {
                    Debug("Handshake error connecting to SkyQ box: {0}", error.Message);
                }
            }
            while (bytes > 0);

            return false;
        }

        /// <summary>
        /// This is the main method that will be called to send data to the box
        /// </summary>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public override void SendMethod(string message, object[] args)
        {
            // OFFLINE is a control word, not a command: it closes the link and stops the
            // reconnection timer instead of being sent.
            if (message == "OFFLINE")
            {
                Debug("Server is OFFLINE. Disconnecting.");
                Disconnect();
                return;
            }

            // If the message we're trying to send is a string
            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    // Convert the outbound message into bytes using ISO-8859-1 Encoding
                    byte[] MessageToSend = Encoding.GetBytes(message);

                    // Send the message to the box
                    TxBytes(MessageToSend);
                }
                catch(Exception error)
                {
                    Debug("Cannot send message: {0}", error.Message);
                }
            }
            else
            {
                // Bad send
                Debug("Bad message: {0}", message);
            }
        }

        /// <summary>
        /// Start is called from the connection manager when the control method is not on demand
        /// </summary>
        public override void Start()
        {
            try
            {
                if (!Connect()) Debug("Unable to connect to SkyQ");
            }
            catch (Exception error)
            {
                Debug("Start failed: {0}", error.Message);
            }
        }

        /// <summary>
        /// Stop is called from the connection manager when the control method is not on demand
        /// </summary>
        public override void Stop()
        {
            try
            {
                Disconnect();
            }
            catch (Exception error)
            {
                Debug("Stop failed: {0}", error.Message);
            }
        }

        /// <summary>
        /// Send data to the Sky box
        /// </summary>
        /// <param name="data"></param>
        private void TxBytes(byte[] data)
        {
            // Held across both sends and the sleep, so two commands cannot interleave their press
            // and release packets.
            CriticalSection.Enter();

            try
            {
                // If we're not actually connected..
                if (ClientStatus() != SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    // We're not actually connected, which is bad...
                    Debug("Unable to send command, not connected to server! TcpClientStatus: {0} ", ClientStatus());
                }
                else
                {
                    // Send the data to the server
                    bytesToSend = data.Length;
                    TClient.SendData(data, bytesToSend);

                    // Clear the second byte to send the release of the command
                    data[1] = 0;
                    // Short gap between press and release.
                    CrestronEnvironment.Sleep(50);

                    // Send the same data again
                    TClient.SendData(data, bytesToSend);
                }
            }
            catch (Exception error)
            {
                Debug("Socket failed whilst trying to send data: {0}", error.Message);
            }
            finally
            {
                CriticalSection.Leave();
            }
        }

        /// <summary>
        /// Append the transport name to the debug output
        /// </summary>
        /// <param name="format"></param>
        private void Debug(string format, params object[] args)
        {
            // The prefix is concatenated before formatting, so braces in it would be read as
            // format items.
            Log(string.Format("Zenvatix.Oblavo.SkyQ Transport: " + format, args));
        }
        #endregion // Methods
    }
}
