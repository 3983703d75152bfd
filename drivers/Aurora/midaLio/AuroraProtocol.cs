/*
 * Turns switcher route requests into text commands for the receivers, and holds the settings those
 * commands need: a base index for transmitter names, a host family and a licence flag.
 * RouteVideoInput picks a join or a leave command, and PrepareStringThenSend adds the line ending
 * and passes the command on only while the licence flag is set. The flag and host family come from
 * SetUserAttribute, so those attributes must arrive before routing; until "LicKey" is handled,
 * every command is dropped. A key that fails verification still sets the flag, but starts a
 * one-hour timer that clears it.
 */
namespace midaLio
{
    using Crestron.RAD.Common.BasicDriver;
    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.Common.Transports;
    using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
    using Crestron.SimplSharp;
    using Zenvatix.SimplSharp.Logging;

    internal sealed class AuroraProtocol : AAudioVideoSwitcherProtocol
    {
        /// <summary>
        /// Added to the 1-based transmitter number to form the encoder number in a join; set by the
        /// "HostId" attribute and 0 until then.
        /// </summary>
        private int deviceIndex;
        private HostType txHostType;
        private bool licenceOK;
        /// <summary>
        /// One-shot timer that ends trial mode; null while no trial is running.
        /// </summary>
        private CTimer licenceTimer;

        public AuroraProtocol(ISerialTransport transport, byte displayId) : base(transport, displayId)
        {
            // The driver does not support power commands, so power is reported as on from the
            // start.
            PowerIsOn = true;
        }

        internal HostType GetHostType()
        {
            return this.txHostType;
        }

        internal void SetHostType(HostType value)
        {
            this.txHostType = value;
        }

        protected override bool PrepareStringThenSend(CommandSet cmd)
        {
            // When the flag is clear the method still returns true, although nothing is sent.
            if (licenceOK)
            {
                // Every command goes out terminated by CR LF.
                cmd.Command += "\r\n";
                return base.PrepareStringThenSend(cmd);
            }
            else
            {
                DebugLog.OblavoLog(Log, "Aurora", "Licence", "Cannot send Command, licence has expired");
                return true;
            }
        }

        public override void RouteVideoInput(string input, string output)
        {
            DebugLog.OblavoLog(Log, "Aurora", "Protocol", "RouteVideoInput with input={0}, output={1}", input, output);
            // A null, empty or "NONE" input unlinks the output instead of routing to it.
            if (!string.IsNullOrEmpty(input) && input != "NONE")
            {
                UnitJoin(input, output);
            }
            else
            {
                UnitLeave(input, output);
            }
        }

        private void UnitLeave(string input, string output)
        {
            // A non-numeric output makes int.Parse throw out of this method.
            var rxUnit = int.Parse(output);

            // The parameters follow the order AuroraTransport.SendMethod reads them, tx index then
            // rx index; a leave uses 0 as tx.
            var leaveCmd = new CommandSet( "leaveCommand", "leave HDMI") {
                Parameters = new object[2] {0, rxUnit}
            };

            PrepareStringThenSend(leaveCmd);
        }

        private void UnitJoin(string input, string output)
        {
            var txUnit = int.Parse(input);
            var rxUnit = int.Parse(output);

            // For example, deviceIndex 10 and input "3" give encoder 12.
            var txDevice = deviceIndex + txUnit - 1;

            // With host Vlx and encoder 12 this gives "join HDMI vlx-series-enc-0012 display"; the
            // format pads to four digits, and a number above 9999 keeps all its digits.
            var cmd = string.Format("{0} {1}-series-enc-{2:0000} display", "join HDMI", GetHostType().ToString().ToLowerInvariant(), txDevice);

            var joinCmd = new CommandSet( "joinCommand", cmd) {
                Parameters = new object[2] {txUnit, rxUnit}
            };

            DebugLog.OblavoLog(Log, "Aurora", "Protocol", "Join {0} to {1}", input, output);

            PrepareStringThenSend(joinCmd);
        }

        /// <summary>
        /// Audio routes are only logged; no command is sent.
        /// </summary>
        public override void RouteAudioInput(string input, string output)
        {
            DebugLog.OblavoLog(Log, "Aurora", "Protocol", "RouteAudio {0} to {1}", input, output);
        }

        private CTimer GetLicenceTimer()
        {
            return this.licenceTimer;
        }

        private void SetLicenceTimer(CTimer value)
        {
            this.licenceTimer = value;
        }

        /// <summary>
        /// Runs once, when the hour-long trial delay ends, and turns the licence flag off.
        /// </summary>
        internal void OnLicenceTimerElapsed(object userSpecific)
        {
            ClearLicence();
        }

        /// <summary>
        /// Drops the flag, then stops and disposes any running trial timer so that it cannot fire
        /// later.
        /// </summary>
        internal void ClearLicence()
        {
            this.licenceOK = false;
            if (!(GetLicenceTimer() == null))
            {
                GetLicenceTimer().Stop();
                if (GetLicenceTimer().Disposed == false)
                    GetLicenceTimer().Dispose();
                SetLicenceTimer((CTimer)null);
            }
        }

        public override void SetUserAttribute(string attribute, string value)
        {
            if (attribute == "LicKey")
            {
                // Null becomes empty, so both the verifier and the log receive a string.
                var useLic = string.IsNullOrEmpty(value) ? "" : value;

                DebugLog.OblavoLog(Log, "Aurora", "Init", "Validating licence key: '{0}'", useLic);

                // Passing false as the last argument keeps the verifier's own failure messages out
                // of the error log; this method logs the failure itself.
                this.licenceOK = LicenceVerifier.VerifyLicence("Aurora", "LICENCE_SALT_PLACEHOLDER", useLic, false);
                if (!this.licenceOK)
                {
                    DebugLog.Error("Aurora", "Init", "Licence verification failed [{0}] - Falling back to trial mode", useLic);
                    // 3600000 ms is one hour. Commands are sent during that hour, and then
                    // OnLicenceTimerElapsed clears the flag.
                    this.licenceOK = true;
                    SetLicenceTimer(new CTimer(OnLicenceTimerElapsed, 3600000));
                }
                else
                {
                    // A valid key cancels any trial timer that an earlier failed key started.
                    // ClearLicence also drops the flag, so the flag is set again on the next line.
                    ClearLicence();
                    this.licenceOK = true;
                }
            }
        }

        public override void SetUserAttribute(string attribute, ushort value)
        {
            if (attribute == "HostId")
            {
                // A ushort always fits in an int, so this conversion cannot overflow.
                deviceIndex = System.Convert.ToInt32(value);                
            }
        }

        public override void SetUserAttribute(string attribute, bool value)
        {
            if (attribute == "Hostname")
            {
                // True selects Vpx and false selects Vlx; the lowercased name becomes the encoder
                // prefix in join commands.
                if (value)
                {
                    SetHostType(HostType.Vpx);
                    DebugLog.OblavoLog(Log, "Aurora", "Protocol", "Hostname set to vpx");
                }
                else
                {
                    SetHostType(HostType.Vlx);
                    DebugLog.OblavoLog(Log, "Aurora", "Protocol", "Hostname set to vlx");
                }
            }
        }

        /// <summary>
        /// Value 0 makes Vpx the host family until the "Hostname" attribute is set.
        /// </summary>
        internal enum HostType
        {
            Vpx = 0,
            Vlx = 1,
        }
    }
}
