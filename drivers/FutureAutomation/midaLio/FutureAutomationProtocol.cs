/*
 * Serial protocol layer between the driver and the unit. It appends a carriage return to each
 * command and sends it only while the license checker accepts the key. It logs every reply and
 * turns FA:ACK and FA:NAK lines into driver status updates. The constructor builds
 * ProtocolSettings for a LicenseChecker and installs FaValidateResponse, which marks every reply
 * as ignored, so replies are acted on only in DataHandler. SetUserAttribute routes the offline key
 * to the checker and splits the toggle attribute into the driver's OutCmd and InCmd.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;

namespace midaLio
{
    internal sealed class FutureAutomationProtocol : ABaseDriverProtocol
    {
        #region Variables, BEGIN/END

        /// <summary>
        /// The license checker consulted before each send and by IsLicensed.
        /// </summary>
        private LicenseChecker _ucm;
        private Zenvatix.Oblavo.FutureAutomation.FutureAutomationSerial _driver;
        #endregion

        #region Override Methods
        protected override void ChooseDeconstructMethod(ValidatedRxData data)
        {
        }

        protected override void ConnectionChangedEvent(bool isConnected)
        {
            DriverLog.Msg("FutureAutomationProtocol", "ConnectionChangedEvent", "'{0}'", isConnected);
            // IsConnected is set true whichever value arrives, so the driver's enableUnitAtState
            // takes its connected branch after any connection change.
            base.IsConnected = true;
        }
        #endregion

        #region Public Methods

        #region Constructor

        public FutureAutomationProtocol(Zenvatix.Oblavo.FutureAutomation.FutureAutomationSerial driver, ISerialTransport transport, byte index) : base(transport, index)
        {
            ProtocolSettings cons = new ProtocolSettings();
            cons.ProductName("UCMFACCD");
            cons.ProductCode("FutureAutomation");
            cons.HeartbeatText("ShesAlive");
            cons.RequireLicense(false);
            cons.AllowOffline(true);
            _ucm = new LicenseChecker(cons);
            _driver = driver;
            // Every reply passes through FaValidateResponse before the base protocol handles it.
            base.ValidateResponse = FaValidateResponse;
        }
        #endregion

        /// <summary>
        /// FaValidateResponse
        /// </summary>
        /// <param name="response"></param>
        /// <param name="commandGroup"></param>
        /// <returns></returns>
        private ValidatedRxData FaValidateResponse(string response, CommonCommandGroupType commandGroup)
        {
            DriverLog.Msg("FutureAutomationProtocol", "FaValidateResponse", "'{0}'", response);
            // Each reply is accepted but flagged Ignore.
            var result = new ValidatedRxData(true, "");
            result.Ignore = true;
            return result;
        }

        /// <summary>
        /// DataHandler
        /// </summary>
        /// <param name="data">Unsolicited rx from device</param>
        public override void DataHandler(string data)
        {
            DriverLog.Msg("FutureAutomationProtocol", "DataHandler", "Rx: '{0}'", data);

            // Comparison is on the lower-cased text, so "FA:ACK" and "fa:ack" both match. Other
            // lines are only logged and then handed to the base handler.
            if(data.ToLower().StartsWith("fa:ack"))
            {
                _driver.UpdateStatus(true);
            }
            else if (data.ToLower().StartsWith("fa:nak"))
            {
                _driver.UpdateStatus(false);
            }

            base.DataHandler(data);
        }

        /// <summary>
        /// SendCommand
        /// </summary>
        /// <param name="cmd"></param>
        public void SendCommand(string cmd)
        {
            PrepareStringThenSend(new CommandSet("fa", cmd, CommonCommandGroupType.SetText));
        }

        /// <summary>
        /// PrepareStringThenSend - Attaches cr ( \r )to each command, and sends it out
        /// </summary>
        /// <param name="cmdSet">CommandSet object containing command to add \r to</param>
        /// <returns></returns>
        protected override bool PrepareStringThenSend(CommandSet cmdSet)
        {
            DriverLog.Msg("FutureAutomationProtocol", "PrepareStringThenSend", "FA Tx: '{0}'", cmdSet.Command);

            // With an invalid key, the command is logged and dropped, and true is still returned
            // without anything being sent.
            if (_ucm.is_key_valid() == false)
            {
                DriverLog.Error("FutureAutomationProtocol", "PrepareStringThenSend", "Cannot send command - license has expired");
                return true;
            }

            // The CommandPrepared flag keeps the CR from being added twice if the same set passes
            // through again; "fa_out" goes out as "fa_out\r".
            if (cmdSet.CommandPrepared == false)
            {
                cmdSet.Command = cmdSet.Command + '\r';
                cmdSet.CommandPrepared = true;
            }

            return base.PrepareStringThenSend(cmdSet);
        }
        #endregion

        #region Public Overrides

        public override void SetUserAttribute(string key, string value)
        {
            switch(key)
            {
                case "LicKey":
                    _ucm.setOfflineKey(value);
                    break;
                case "toggle":
                    // Both suffixes are cleared first, so a value without a comma leaves toggle
                    // sending nothing. " Extend , Retract " becomes "extend" and "retract", and
                    // any parts after the second are ignored.
                    _driver.OutCmd = string.Empty;
                    _driver.InCmd = string.Empty;
                    if (!string.IsNullOrEmpty(value))
                    {
                        string[] cmds = value.Split(',');
                        if (cmds.Length > 1)
                        {
                            _driver.OutCmd = cmds[0].ToLower().Trim();
                            _driver.InCmd = cmds[1].ToLower().Trim();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Uses the same key check that PrepareStringThenSend applies before each send.
        /// </summary>
        public bool IsLicensed()
        {
            return _ucm.is_key_valid();
        }
        #endregion
    }
}
