namespace midaLio
{
    using System;
    using System.Linq;
    using System.Text;
    using Crestron.RAD.Common.BasicDriver;
    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.Common.Transports;
    using Crestron.RAD.DeviceTypes.CableBox;
    using Crestron.SimplSharp;
    using Zenvatix.Oblavo.SkyQ.Http;

    /// <summary>
    /// This is the main driver class for Zenvatix.Oblavo.SkyQ
    /// </summary>
    sealed class SkyQProtocol : ACableBoxProtocol, IDisposable
    {

        /// <summary>
        /// Http client reference for monitoring Device Status
        /// </summary>
        private SkyApiClient? _httpClient;

        /// <summary>
        /// Base encoding for Serial communications
        /// </summary>
        private static readonly Encoding Encoding = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// Thread safety semaphore
        /// </summary>
        private readonly CCriticalSection _semaphore = new CCriticalSection();

        /// <summary>
        /// Licence verifier object
        /// </summary>
        private LicenceManager? _verify;
        /// <summary>
        /// Lazy loaded ip address
        /// </summary>
        private readonly string _address = string.Empty;
        /// <summary>
        /// Enable back command execution
        /// </summary>
        private bool _backToPvr;
        
        /// <summary>
        /// Background timer task where needed
        /// </summary>
        private CTimer? _delayTimer;
        
        /// <summary>
        /// Value of the startup channel where set
        /// </summary>
        private int _startUpChannel;

        /// <summary>
        /// Embryonic class constructor called by Crestron Runtime
        /// </summary>
        /// <param name="transport">Transport object passed in by the system</param>
        /// <param name="deviceAddress"></param>
        /// <param name="address">IP address for device</param>
        public SkyQProtocol(ISerialTransport transport, byte deviceAddress, string address)
            : base(transport, deviceAddress)
        {
            // The device primary validation for messages.
            base.ResponseValidation = new SkyResponseValidation(ValidatedData);
            // Kept only so the unreachable and reconnected log lines can name the device; status
            // polling itself goes through _httpClient.
            _address = address;
            // Port 9006 is fixed here and repeated in the log lines of UpdateDeviceStatus, so
            // change all of them together.
            _httpClient = new SkyApiClient(address, 9006);
            // Default the Base driver polling interval
            PollingInterval = 10000;

            // PoC for device validation
            LicenceCheck();
        }

        /// <summary>
        /// Check to see if driver has a valid licence.
        /// </summary>
        private bool HasLicence()
        {
            // Valid only between construction and Dispose, because Dispose sets _verify to null.
            return _verify!.HasLicence();
        }
        #region Trial Licence

        /// <summary>
        /// Sets up the licence verification for this driver.
        /// </summary>
        private void LicenceCheck()
        {
            // Trial is disabled, so HasLicence depends only on an offline key that matches the
            // hash built in LicenceManager.ApplyOfflineKey.
            var settings = new LicenceSettings();
            settings.SetProductName("QUARINEX");
            settings.SetLicenceKey("YOUR_LICENCE_KEY");
            settings.SetApplicationSecret("YOUR_APPLICATION_SECRET");
            settings.SetDebugEnabled(true);
            settings.SetTrialEnabled(false);
            _verify = new LicenceManager(settings);
        }

        #endregion

        #region Base Overrides

        /// <summary>
        /// Check Connection State Changed
        /// </summary>
        /// <param name="isConnected">Connection State</param>
        protected override void ConnectionChanged(bool isConnected)
        {
            // IsConnected is set before the base call so that handlers raised by the base already
            // see the new state.
            IsConnected = isConnected;
            base.ConnectionChanged(isConnected);
        }

        /// <summary>
        /// Checks command to see if it should be sent.
        /// If command is infra command, prepares the command
        /// </summary>
        /// <param name="commandSet">CommandSet to be sent.</param>
        protected override bool PrepareStringThenSend(CommandSet commandSet)
        {
            // Without a licence, any command with text is dropped and reported as sent by
            // returning true; only an empty polling command still reaches the base.
            if (_verify!.HasLicence())
            {
                if (!string.IsNullOrEmpty(commandSet.Command))
                {
                    try
                    {
                        // The command holds the numeric infrared code.
                        var msg = PrepareInfraredCommand(int.Parse(commandSet.Command));
                        commandSet.Command = Encoding.GetString(msg, 0, msg.Length);
                    }
                    catch (FormatException e)
                    {
                        // On a parse failure the command text is sent unchanged.
                        Log("Cannot format message: {0}", e.Message);
                    }
                }

                return base.PrepareStringThenSend(commandSet);
            }

            if (!string.IsNullOrEmpty(commandSet.Command))
            {
                ErrorLog.Warn("Trial period has expired! Please purchase a licence to continue to use this product.");
            }
            else if (commandSet.IsPollingCommand)
            {
                return base.PrepareStringThenSend(commandSet);
            }

            return true;
        }

        /// <summary>
        /// Overridden base method to set string values
        /// </summary>
        /// <param name="attribute">user attribute being set.</param>
        /// <param name="value">String value to be set</param>
        public override void SetUserAttribute(string attribute, string value)
        {
            if (attribute == "LicKey")
            {
                // An empty key is passed on as "", and ApplyOfflineKey ignores it, so clearing the
                // attribute leaves the current licence state as it is.
                var lic = string.IsNullOrEmpty(value) ? "" : value;
                _verify!.ApplyOfflineKey(lic);
            }
        }

        /// <summary>
        /// Override base class method for bool user attributes.
        /// </summary>
        /// <param name="attribute">Attribute to be set</param>
        /// <param name="value">Value to be set</param>
        public override void SetUserAttribute(string attribute, bool value)
        {
            if (attribute == "AutoExit")
            {
                _backToPvr = value;
            }
        }

        /// <summary>
        /// Override base class method for byte values user attributes.
        /// </summary>
        /// <param name="attribute">Attribute to be set</param>
        /// <param name="value">Value to be set</param>
        public override void SetUserAttribute(string attribute, ushort value)
        {
            // Zero is ignored, so once a startup channel has been set it cannot be turned off
            // through this attribute.
            if (attribute == "StartupChannel" && value > 0)
            {
                _startUpChannel = value;
            }
        }
        #endregion

        #region Not Just Base Overrides

        /// <summary>
        /// Because Sky uses a one digit number per network command we need to override to this method.
        /// </summary>
        /// <param name="channel"></param>
        public override void SetChannel(string channel)
        {
            // Return early if the licence is not present.
            if (!_verify!.HasLicence())
            {
                // Without a licence no digits are sent, not even to the base queue.
                return;
            }

            // Build the default range for the number passed in.
            // Could be 1 or 2 buttons etc so loop command set.
            foreach (var commandSet in from digit in channel
                     let command = digit switch
                     {
                         '0' => StandardCommandsEnum._0,
                         '1' => StandardCommandsEnum._1,
                         '2' => StandardCommandsEnum._2,
                         '3' => StandardCommandsEnum._3,
                         '4' => StandardCommandsEnum._4,
                         '5' => StandardCommandsEnum._5,
                         '6' => StandardCommandsEnum._6,
                         '7' => StandardCommandsEnum._7,
                         '8' => StandardCommandsEnum._8,
                         '9' => StandardCommandsEnum._9,
                         _ => StandardCommandsEnum._0
                     }
                     select BuildCommand(command, CommonCommandGroupType.Source, CommandPriority.Medium))
            {
                if (commandSet != null)
                {
                    SendCommand(commandSet);
                    // Should reduce the amount of dropped commands.
                    CrestronEnvironment.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Embedded method overriding base method to allow 
        /// itemised response on standard bus. 
        /// </summary>
        public override void PowerOn()
        {
            // Only acts when the state changes, so repeated PowerOn calls do not arm the startup
            // timer again.
            if (!PowerIsOn)
            {
                PowerChanged();
            }
        }

        /// <summary>
        /// Embedded method overriding base method to allow 
        /// itemised response on standard bus. 
        /// </summary>
        public override void PowerOff()
        {
            if (PowerIsOn)
            {
                PowerChanged();
            }
        }

        /// <summary>
        /// Embedded method overriding base method to allow 
        /// itemised response on standard bus. 
        /// </summary>
        public override void Power()
        {
        }

        /// <summary>
        /// Custom change power override.
        /// </summary>
        private void PowerChanged()
        {
            // This looks backwards but poweron also causes a switch channel update and
            // that occurs before system commands last command executes, which is the
            // KEY_EXIT infrared command.
            if (!PowerIsOn)
            {
                // PowerIsOn is read before base.Power(), so the timer is armed only on the off to
                // on transition. Either AutoExit or a startup channel is enough to arm it.
                if (_backToPvr | _startUpChannel > 0)
                {
                    if (_delayTimer == null)
                    {
                        _delayTimer = new CTimer(DelayedSend, 6000);
                    }
                    else
                    {
                        // A second power on within 6 seconds restarts the 6 second wait instead of
                        // queueing a second callback.
                        _delayTimer.Reset(6000);
                    }
                }
            }

            base.Power();
            // Refreshes the real standby state straight away instead of waiting for the next 10 s
            // poll.
            UpdateDeviceStatus();
        }

        /// <summary>
        /// Special timer callback to ensure the core power timer has time to send
        /// before the back command is executed.
        /// </summary>
        /// <param name="callbackObject"></param>
        private void DelayedSend(object callbackObject)
        {
            // Runs on the timer thread 6 s after power on; the back key goes first and the channel
            // digits follow after a 500 ms pause.
            if (_backToPvr)
            {
                var backCommand = BuildCommand(StandardCommandsEnum.BtnPvrTvBack, CommonCommandGroupType.Source, CommandPriority.Medium);

                if (backCommand != null)
                {
                    try
                    {
                        SendCommand(backCommand);
                        // Allow the command to be sent and acknowledged.
                        CrestronEnvironment.Sleep(500);
                        // Allow the startup channel command to do its thing below.
                    }
                    catch (Exception e)
                    {
                        Log("Error sending back command: {0}", e.Message);
                    }
                }
            }

            try
            {
                if (_startUpChannel > 0)
                {
                    // Passes through SetChannel, so the startup channel is also skipped when there
                    // is no licence.
                    SetChannel(_startUpChannel.ToString());
                }
            }
            catch (Exception e)
            {
                Log("Error sending set channel command: {0}", e.Message);
            }
        }

        /// <summary>
        /// Embedded method overriding base method to allow 
        /// response on status update event.
        /// </summary>
        protected override void Poll()
        {
            if (HasLicence())
            {
                UpdateDeviceStatus();
            }
        }

        /// <summary>
        /// Embedded method to check power is ison event
        /// </summary>
        public override void PowerPoll()
        {
            if (HasLicence())
            {
                UpdateDeviceStatus();
            }
        }

        /// <summary>
        /// Primary processing logic for parsing polled responses.
        /// </summary>
        private void UpdateDeviceStatus()
        {
            try
            {
                // The poll timer, PowerPoll and PowerChanged can overlap; the lock keeps the
                // connection and power flags changing together.
                _semaphore.Enter();

                SkyApiResponse? response;
                try
                {
                    // A thrown error and a null result from the client are both handled as the
                    // device being unreachable.
                    response = _httpClient!.GetApiResponse("as/system/information");
                }
                catch (Exception e)
                {
                    Log("Error polling HttpClient: {0}", e.Message);
                    response = null;
                }

                switch (response)
                {
                    case null:
                        // If we were connected, lets say we aren't.
                        if (IsConnected)
                        {
                            // Stopping the transport happens only on the connected to unreachable
                            // change; the default branch starts it again when a response comes
                            // back.
                            Transport.SendMethod("OFFLINE", new object[0]);
                            ConnectionChanged(false);
                            //Shutdown the transport on unrecoverable error condition
                            Transport.Stop();
                            Log("Device is unreachable at '{0}' on port '{1}'", _address, 9006);
                        }

                        // if we were on, lets say we are off if unreachable.
                        if (PowerIsOn)
                        {
                            // An unreachable box is reported as off so that the controller does
                            // not show it as on.
                            PowerIsOn = false;
                            FireEvent(CableBoxStateObjects.Power, new Power { PowerIsOn = false });
                        }
                        break;
                    default:
                        // if wasn't connected, lets say we are now.
                        if (!IsConnected)
                        {
                            ErrorLog.Notice("Reconnected to device at '{0}' on port '{1}'", _address, 9006);
                            Transport.Start();
                            ConnectionChanged(true);
                        }

                        // Check the cable box state from device and update accordingly.
                        // response is as documented returns bool value true and false for on/standby
                        // so setting to !(not) returns expected response for legacy systems. Bless you Crestron.
                        if (PowerIsOn == response.activeStandby)
                        {
                            PowerIsOn = !response.activeStandby;
                            FireEvent(CableBoxStateObjects.Power, new Power { PowerIsOn = PowerIsOn });
                        }
                        break;
                }
            }
            finally
            {
                _semaphore.Leave();
            }
        }

        #endregion

        #region Logging

        /// <summary>
        /// Simple helper method to simplify logging in driver
        /// </summary>
        /// <param name="format">String to be Logged</param>
        /// <param name="args">Format items for loggin</param>
        private void Log(string format, params object[] args)
        {
            // The prefix is added before formatting, so any braces in the prefix would be read as
            // placeholders.
            base.Log(string.Format("Zenvatix.Oblavo.SkyQ Protocol: " + format, args));
        }

        /// <summary>
        /// Ir command to send device
        /// </summary>
        /// <param name="code">Code to send</param>
        /// <returns></returns>
        private byte[] PrepareInfraredCommand(int code)
        {
            // Splits the code into a high and a low part: code 20 gives byte 6 = 224 + 1 = 225 and
            // byte 7 = 4. Codes of 512 or more overflow byte 6 and wrap in the unchecked cast.
            var high = (byte)(224 + (code/16));
            var low = (byte)(code%16);
            // Bytes 2 to 5 stay zero; only the header and the last two bytes are set.
            var msg = new byte[8];
            msg[0] = 0x04;
            msg[1] = 0x01;
            msg[6] = high;
            msg[7] = low;
            return msg;
        }

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Implements IDisposable code to shut down embedded verification timers and tasks.
        /// </summary>
        public override void Dispose()
        {
            // Stops the power-on timer, so its callback cannot run on the disposed driver.
            _delayTimer?.Dispose();
            if (_verify != null)
            {
                // Unhooks the licence engine events so the engine no longer calls back into this
                // driver after disposal.
                _verify.Dispose();
                _verify = null;
            }
            base.Dispose();
        }

        #endregion
    }
}
