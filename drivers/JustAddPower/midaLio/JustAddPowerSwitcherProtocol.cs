using System;
using Crestron.SimplSharp;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;

namespace midaLio
{
    #region Message Protocol

    internal sealed class JustAddPowerSwitcherProtocol : AAudioVideoSwitcherProtocol
    {
        private string lastInputId;
        private string lastOutputId;
        private long lastRouteTime;
        private bool trialModeValid = false;
        private Crestron.SimplSharp.CTimer _trialTimer;

        public JustAddPowerSwitcherProtocol(Crestron.RAD.Common.Transports.ISerialTransport transport, byte id) : base(transport, id)
        {
            base.PollingInterval = 10000;
            base.PowerIsOn = true;
        }

        public override void RouteVideoInput(string inputId, string outputId)
        {
            if (!this._isNewRoute(inputId, outputId)) return;
            this._routeInput("Video", inputId, outputId);
        }

        public override void RouteAudioInput(string inputId, string outputId)
        {
            if (!this._isNewRoute(inputId, outputId)) return;
            this._routeInput("Audio", inputId, outputId);
        }

        /// <summary>
        /// Detect Multiroom routing collisions from RAD
        /// </summary>
        /// <param name="inputId"></param>
        /// <param name="outputId"></param>
        /// <returns></returns>
        private bool _isNewRoute(string inputId, string outputId)
        {
            //check if this an audio and video combination from Multiroom - if so ignore the later route, which sends the same channel (the RouteVideoInput, as the video seems to be sent AFTER the audio in Multiroom)...
            long now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

            if (now - this.lastRouteTime > 250)
            {
                //message has expired - clear buffers
                this.lastInputId = null;
                this.lastOutputId = null;
            }

            this.lastRouteTime = now;

            bool isNewRoute = false;
            if (this.lastInputId != inputId || this.lastOutputId != outputId)
            {
                isNewRoute = true;
                this.lastInputId = inputId;
                this.lastOutputId = outputId;
            }

            return isNewRoute;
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

            int outputNumber = int.Parse(output.Replace("output", string.Empty));
            int inputNumber = int.Parse(input.Replace("input", string.Empty));
            CommandSet command = new CommandSet("MulticastSimpleRoute", "simpleroute", CommonCommandGroupType.SetBased, null, true, CommandPriority.Low, StandardCommandsEnum.Custom1)
            {
                Parameters = new object[] { inputNumber, outputNumber }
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
    #endregion
}
