/*
 * Maps routing calls onto HTTP zone paths and gates every outgoing command on a licence flag.
 * SetUserAttribute with the LicKey attribute sets that flag. A verified key leaves it set until a
 * later call changes it. A failed key also sets it, but starts a one-hour timer whose callback
 * clears it, and after that PrepareStringThenSend stops forwarding commands.
 */
using System;

using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;

using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Exceptions;

using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.Matrix;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Newtonsoft.Json;
using static System.Collections.Specialized.BitVector32;

namespace Zenvatix.Oblavo.Audioflow
{
    public class AudioflowProtocol : AAudioVideoSwitcherProtocol
    {
        private bool _hasValidLicence = false;
        private CTimer trialTimer;

        public AudioflowProtocol(ISerialTransport transport, byte id) 
            : base(transport, id)
        {
            PowerIsOn = true;
        }

        protected override bool PrepareStringThenSend(CommandSet commandSet)
        {
            // When the flag is cleared, the command is dropped but true is still returned. Only
            // when the flag is set does the base class format and send it.
            return !_hasValidLicence || base.PrepareStringThenSend(commandSet);
        }


        public override void RouteAudioInput(string inputId, string outputId)
        {
            try
            {
                AudioVideoExtender zone = GetExtenderById(outputId);
                // The path comes from the ApiIdentifier of the extender found for outputId. The
                // single parameter is 0 when inputId is null and 1 otherwise, so every non-null
                // input id sends the same value. The transport sends that value as the body of a
                // PUT.
                var command = new CommandSet("SwitchCommand", $"zones/{zone.ApiIdentifier}", CommonCommandGroupType.AudioControl, null, true, CommandPriority.High, StandardCommandsEnum.Route) { Parameters = new object[] { inputId == null ? 0 : 1 } };
                PrepareStringThenSend(command);
            }
            catch (Exception ex)
            {
                midaLio.DebugLog.LogError("Audioflow", "RouteAudioInput", ex.Message);
            }
        }

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            if (attributeId == "LicKey")
            {
                var licKey = string.IsNullOrEmpty(attributeValue) ? "" : attributeValue;
                Log("Validating licence key");
                _hasValidLicence = midaLio.Licence.VerifyLicence("Audioflow", "YOUR_LICENCE_SALT", licKey, true);
                if (!_hasValidLicence)
                {
                    Log("Licence Check Failed - Falling back to trial mode");
                    _hasValidLicence = true;
                    // 1000 * 60 * 60 = 3,600,000 ms, so OnTrialExpired runs once, one hour after
                    // the failed check.
                    TrialTimer = new CTimer(OnTrialExpired, 1000 * 60 * 60); //60 minutes
                }
                else
                {
                    _hasValidLicence = true;
                    // A verified key cancels any trial timer still pending, so its callback cannot
                    // clear the flag later.
                    if (TrialTimer != null)
                    {
                        TrialTimer.Stop();
                        if (!TrialTimer.Disposed)
                        {
                            TrialTimer.Dispose();
                        }
                        TrialTimer = null;
                    }
                }
            }
        }

        private CTimer TrialTimer { get => trialTimer; set => trialTimer = value; }

        internal void OnTrialExpired(object obj)
        {
            Log("Trial mode has expired.");
            _hasValidLicence = false;
            TrialTimer = null;
        }

    }
}
