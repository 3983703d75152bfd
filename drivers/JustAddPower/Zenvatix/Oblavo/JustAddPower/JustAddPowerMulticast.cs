using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvatix.Oblavo.JustAddPower
{
    public class JustAddPowerMulticast : AAudioVideoSwitcher, ITcp, ISerial
    {
        public JustAddPowerMulticast()
        {
        }

        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new midaLio.JustAddPowerTransport()
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
            transport.Configure(ipAddress, port);
            ConnectionTransport = transport;

            // setting the protocol hands it the driver data (RootObject)
            Protocol = new midaLio.JustAddPowerSwitcherProtocol(transport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        int ITcp.Port
        {
            get { return base.Port; }
        }
    }
}

namespace midaLio
{
    #region Message Protocol

    internal sealed class JustAddPowerSwitcherProtocol : AAudioVideoSwitcherProtocol
    {
        private string audioMessage;
        private string videoMessage;
        private long messageTime;
        private bool trialModeValid = false;
        private Crestron.SimplSharp.CTimer _trialTimer;

        public JustAddPowerSwitcherProtocol(Crestron.RAD.Common.Transports.ISerialTransport transport, byte id) : base(transport, id)
        {
            base.PollingInterval = 10000;
            base.PowerIsOn = true;
        }

        public override void RouteVideoInput(string inputId, string outputId)
        {
            if (!this._checkCollision(inputId, outputId)) return;
            this._routeInput("Video", inputId, outputId);
        }

        public override void RouteAudioInput(string inputId, string outputId)
        {
            if (!this._checkCollision(inputId, outputId)) return;
            this._routeInput("Audio", inputId, outputId);
        }

        /// <summary>
        /// Detect Multiroom routing collisions from RAD
        /// </summary>
        /// <param name="inputId"></param>
        /// <param name="outputId"></param>
        /// <returns></returns>
        private bool _checkCollision(string inputId, string outputId)
        {
            //check if this an audio and video combination from Multiroom - if so ignore the later route, which sends the same channel (the RouteVideoInput, as the video seems to be sent AFTER the audio in Multiroom)...
            long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            if (now - this.messageTime > 250)
            {
                //message has expired - clear buffers
                this.audioMessage = null;
                this.videoMessage = null;
            }

            this.messageTime = now;

            bool collision = false;
            if (this.audioMessage != inputId || this.videoMessage != outputId)
            {
                collision = true;
                this.audioMessage = inputId;
                this.videoMessage = outputId;
            }

            return collision;
        }

        /// <summary>
        /// Actually handles RAD routing requests
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="input"></param>
        /// <param name="output"></param>
        private void _routeInput(string entity, string input, string output)
        {
            if (RootObject == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(input))
            {
                if (base.EnableLogging)
                {
                    base.Log(string.Format("Route{0}Input - ignoring 'OFF' for input ID - not supported", entity));
                }
                return;
            }

            if (string.IsNullOrEmpty(output))
            {
                if (base.EnableLogging)
                {
                    base.Log(string.Format("Route{0}Input - invalid output ID not specified", entity));
                }
                return;
            }

            int instanceId = int.Parse(output.Replace("output", string.Empty));
            int destIp = int.Parse(input.Replace("input", string.Empty));
            CommandSet command = new CommandSet("MulticastSimpleRoute", "simpleroute", CommonCommandGroupType.SetBased, null, true, CommandPriority.Low, StandardCommandsEnum.Custom1)
            {
                Parameters = new object[] { destIp, instanceId }
            };

            CrestronConsole.PrintLine("Sent {0} routing command to transport", entity);

            PrepareStringThenSend(command);
        }

        // required to override abstract method in base class - we ignore it as this protocol cannot send 'power-off' signals
        public override void PowerOff()
        {
        }

        protected override bool PrepareStringThenSend(Crestron.RAD.Common.BasicDriver.CommandSet command)
        {

            // Execute the command if the Trial timer still runs or the user had entered a valid licence key and let the system switch
            if (this.trialModeValid)
                return base.PrepareStringThenSend(command);

            // Otherwise, the time expired and no valid licence key is there, so tell the user that the system is deactivated
            this._outLog("Cannot switch - The trial timer has expired!");
            return true;
        }

        private CTimer _trialTimer1()
        {
            return _trialTimer;
        }

        private void _trialTimer1(CTimer value)
        {
            _trialTimer = value;
        }

        /// <summary>
        /// callback for trial period expiry
        /// </summary>
        internal void OnTrialExpired(object state)
        {
            this._outLog("Trial mode has expired.");
            this.trialModeValid = false;

            // this has expired
            this._trialTimer1(null);
        }

        // set custom string from RS
        public override void SetUserAttribute(string userAttribute, string value)
        {
            string licenceKey;
            switch (userAttribute)
            {
                case "LicKey":
                    licenceKey = string.IsNullOrEmpty(value) ? "" : value;
                    this.Log(string.Format("Validating licence key: '{0}'", licenceKey));
                    this.trialModeValid = LicenceValidator.VerifyLicence("JustAddPower", "LICENCE_SALT_PLACEHOLDER", licenceKey);
                    // Licence didn't pass the test => Set the driver back into trial mode
                    if (this.trialModeValid == false) {
                        this.Log("Licence Check Failed - Falling back to trial mode");
                        this.trialModeValid = true;
                        this._trialTimer1(new CTimer(new CTimerCallbackFunction(this.OnTrialExpired), 3600000)); // start trial timer (about 1 hr) to deactivate the driver
                    }
                    // Licence successfully passed the test => kill the one hour timer and continue working forever
                    else {
                        this.trialModeValid = true;
                        if (this._trialTimer1() != null) {
                            this._trialTimer1().Stop();
                            if (!this._trialTimer1().Disposed)
                                this._trialTimer1().Dispose();

                            // invalidate the timer
                            this._trialTimer1(null);
                        }
                    }
                    break;
            }
        }

        private void _outLog(string mask, params object[] data)
        {
            string log = "JustAddPower: " + string.Format(mask, data);
            this.Log(log);
        }

    }

    /// <summary>
    /// Implement reliable streaming of messages to a specifc IP Address over TCP - single threaded to ensure ordering
    /// </summary>
    internal sealed class JustAddPowerTransport : ATransportDriver
    {

        private IPAddress destIP;
        private int port;
        private long baseADDR;
        private CCriticalSection _criticalSection;

        // default constructor needed by Crestron
        public JustAddPowerTransport()
        {
        }

        public void Configure(IPAddress ipAddress, int port)
        {
            this.destIP = ipAddress;
            this.port = port;

            // calculate baseline INA
            var ip = this.destIP.GetAddressBytes();
            this.baseADDR = ((long)ip[0] << 24) + ((long)ip[1] << 16) + ((long)ip[2] << 8) + ip[3];

            this._criticalSection = new CCriticalSection();    // provides us with inter-driver sync
        }

        /// <summary>
        /// Reopens a socket using callback method to get around CloseSocket issue
        /// </summary>
        /// <param name="state"></param>
        private void _retryTimerCallback(object state)
        {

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
                int instance = (int)parameters[0];
                int destIp = (int)parameters[1];

                try
                {
                    // get critical session
                    this._criticalSection.Enter();

                    long thisADDR = this.baseADDR + destIp - 1;
                    byte[] ip = new byte[4] { (byte)(thisADDR >> 24), (byte)(thisADDR >> 16), (byte)(thisADDR >> 8), (byte)thisADDR };
                    IPAddress address = new IPAddress(ip);
                    IPEndPoint remoteEndpoint = new IPEndPoint(address, this.port);

                    RouteRequest info = new RouteRequest() { Input = instance, Output = destIp, Address = address };
                    info.Client = new TCPClient(remoteEndpoint, 100);

                    info.Timer = new CTimer(this._retryTimerCallback, info, 1000);
                    SocketErrorCodes error = info.Client.ConnectToServerAsync(new TCPClientConnectCallbackEx(this.onClientConnect), info); // sends Simple Route command once connected
                    if (error != SocketErrorCodes.SOCKET_OK && error != SocketErrorCodes.SOCKET_ALREADY_CONNECTED)
                    {
                        // close connection and reopen timer if failed
                        this.disposeOfTCPClient(info);
                        this.disposeOfTimer(info);

                        CrestronConsole.PrintLine("JustAddPower: Transport cannot connect to receiver '" + destIp + "' at " + address.ToString() + ": " + error);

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
        /// <param name="o"></param>
        private void onClientConnect(TCPClient client, object o)
        {
            this.IsConnected = true;
            this.ConnectionChanged(this.IsConnected);

            RouteRequest info = o as RouteRequest;
            info.Connected = false;
            client.SocketSendOrReceiveTimeOutInMs = 1000;
            SocketErrorCodes error;
            byte[] data;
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
            public bool Connected;
        }

    }
    #endregion

    /// <summary>
    /// Handles the comparisons and checks of licence keys
    /// </summary>
    internal static class LicenceValidator
    {
        /// <summary>
        /// Create Licence key from a message
        /// </summary>
        /// <param name="message">The message to build the key from</param>
        /// <returns></returns>
        internal static string ComputeKey(string message)
        {
            byte[] hash;
            int i;
            string result = string.Empty;
            MD5 md5Hash = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = Encoding.ASCII.GetBytes(message);
            hash = md5Hash.ComputeHash(data);

            char[] alphabet = new char[16] { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };

            // run using Crestron crippled MD5 implementation
            result = string.Empty;
            for (i = 0; i < 32; i++)
            {
                result += alphabet[(i % 2 == 0 ? (hash[i / 2] >> 4) : (hash[i / 2] & 15))];
                if ((i % 4 == 3) && (i != 31))
                    result += "-";
            }

            return result;
        }

        /// <summary>
        /// Test a licence key against a known program name and salt code
        /// </summary>
        /// <param name="productName">Name of the program</param>
        /// <param name="salt">The key used to encrypt the message</param>
        /// <param name="licenceKey">optional licence key to test against</param>
        /// <returns></returns>
        internal static bool VerifyLicence(string productName, string salt, string licenceKey)
        {
            string serial = string.Empty;       // processor serial number
            string macAddress = string.Empty;   // processor MAC address

            Regex regex = new Regex(@".+?\[.+#(.+?)\]");
            Match match;

            // attempt to resolve via console command
            try
            {
                string response = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref response))
                {
                    match = regex.Match(response);
                    if (match.Success)
                        serial = match.Groups[1].Value;
                }
            }
            catch (Exception e)
            {
                ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", productName, e.Message);
            }

            try
            {
                macAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0); // nice API

                // remove formatting from MAC address
                macAddress = macAddress.ToLower();
                macAddress = macAddress.Replace(".", string.Empty);
                macAddress = macAddress.Replace("-", string.Empty);
                macAddress = macAddress.Replace(":", string.Empty);
            }
            catch (Exception e2)
            {
                ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", productName, e2.Message);
            }

            // check serial available at this point, otherwise exit
            if (String.IsNullOrEmpty(serial) && String.IsNullOrEmpty(macAddress))
            {
                ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", productName, licenceKey);
                return false;
            }

            bool passed = false;
            try
            {
                // build test message
                string testMessage = string.Format("{0}{1}{2}", productName.ToLower().Trim(), serial.ToLower(), salt.ToLower().Trim());
                string testKey = LicenceValidator.ComputeKey(testMessage);


                // build test message
                string testMessage2 = string.Format("{0}{1}{2}", productName.ToLower().Trim(), macAddress.ToLower(), salt.ToLower().Trim());
                string testKey2 = LicenceValidator.ComputeKey(testMessage2);

                // check
                if (testKey == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", productName);
                    passed = true;
                }
                else if (testKey2 == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", productName);
                    passed = true;
                }
                else
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}", productName, licenceKey, serial);
                }

            }
            catch (Exception e)
            {
                ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}: {3}", productName, licenceKey, serial, e.Message);
            }

            return passed;
        }
    }
}
