/*
 * Protocol layer for the receiver. Outgoing commands get a carriage return appended, and they
 * reach the base sender only while isLicenced is set. Parsed status comes back in through the
 * public UpdateState methods, which feed the base state handlers. Setting the LicKey attribute
 * runs LicenceVerifier. A failed key still enables sending but starts a one-hour timer whose
 * callback clears isLicenced, while a valid key cancels any running timer. Response parsing is
 * handed to MoonResponseValidation, which receives this instance so it can call the update
 * methods.
 */
using System;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common;

namespace Zenvatix.Oblavo.AudioSimMoonIp
{
    public class AudioSimMoonProtocol : AAVReceiverProtocol
    {
        private enum customCommandsEnum
        {
            /// <summary>
            /// Cast to StandardCommandsEnum in SetVolume so that BuildCommand can look up the
            /// volume command, whose text holds the [vol] placeholder.
            /// </summary>
            VolumeSet = 7000
        }

        public AudioSimMoonProtocol(ISerialTransport transportDriver, byte id)
            : base(transportDriver, id)
        {
            ResponseValidation = new midaLio.MoonResponseValidation(ValidatedData, this);
            
            // While powered on, the polling sequence sends only PowerPoll.
            ValidatedData.PowerOnPollingSequence = new StandardCommandsEnum[] { StandardCommandsEnum.PowerPoll };

        }

        public string CurrentInput { get; set; }


        /// <summary>
        /// Gates all sending in PrepareStringThenSend. It starts false, so nothing is sent until
        /// the LicKey attribute has been set.
        /// </summary>
        private bool isLicenced = false;
        private void WriteLog(string message)
        {
            if (EnableLogging)
            {
                this.Log(message);
            }
        }

        /// <summary>
        /// Prepare the string to be send to the device, in this case an extra carriage return is appended. Then send the
        /// information to the device or the queue.
        /// </summary>
        /// <param name="commandSet">The command set.</param>
        /// <returns></returns>
        protected override bool PrepareStringThenSend(CommandSet commandSet)
        {
            if (isLicenced)
            {
                // CommandPrepared keeps a command that passes through here more than once from
                // getting a second delimiter.
                if (!commandSet.CommandPrepared)
                {
                    commandSet.Command += "\r"; // Add command delimiter
                    commandSet.CommandPrepared = true;
                }

                return base.PrepareStringThenSend(commandSet);
            }
            else
            {
                // Reports success without sending anything, so callers see no error while sending
                // is disabled.
                return true;
            }
        }


        /// <summary>
        /// Sets the Device Volume
        /// </summary>
        /// <param name="volume"></param>
        public override void SetVolume(uint volume)
        {
            CommandSet command = BuildCommand((StandardCommandsEnum)customCommandsEnum.VolumeSet, CommonCommandGroupType.Volume, CommandPriority.Normal);
            // Scales by 8 and writes the result as four uppercase hex digits. For example, volume
            // 10 gives 80, which is sent as 0050.
            string finalVol = (volume * 8).ToString("X4");
            command.Command = command.Command.Replace("[vol]", finalVol);
            SendCommand(command);
            // State is updated at once from the value just sent, without waiting for a reply from
            // the device.
            UpdateStateVolume(finalVol);
        }

        public void UpdateStateVolume(string volStr)
        {
            try
            {
                // Reverses SetVolume's encoding: "0050" parses to 80, and 80 / 8 gives 10, passed
                // on as invariant-culture text. Integer division drops any remainder.
                int iVol = Convert.ToInt32(volStr, 16);
                int iDB = iVol / 8;
                DeConstructVolume(iDB.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (FormatException)
            {
                // A string that is not valid hex is logged here and leaves the volume state
                // unchanged.
                ErrorLog.Error("MOON: Volume parse error");
            }
        }

        public void UpdateStatePower(string pwrState)
        {
            DeConstructPower(pwrState);
        }

        public void UpdateStateSource(string srcId)
        {
            DeConstructInput(srcId);
        }

        public void UpdateStateMute(string muteState)
        {
            DeConstructMute(muteState);
        }

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            switch (attributeId)
            {
                case ("LicKey"):
                    string lickeyo = string.IsNullOrEmpty(attributeValue) ? "" : attributeValue;
                    WriteLog("Validating licence key");
                    // A null or empty attribute value is checked as an empty key.
                    isLicenced = midaLio.LicenceVerifier.IsLicenceValid("SimAudio", "ToTheMoon", lickeyo);
                    if (!isLicenced)
                    {
                        WriteLog("Licence Check Failed - Falling back to trial mode");
                        // A failed check still enables sending for a trial period. The timer fires
                        // once after 3,600,000 ms, which is one hour.
                        isLicenced = true;
                        trialTimer = new CTimer(OnTrialExpired, (1000 * 60) * 60);
                    }
                    else
                    {
                        isLicenced = true;
                        // Cancels a running trial timer so that OnTrialExpired cannot later turn
                        // sending off after a valid key.
                        if (trialTimer != null)
                        {
                            trialTimer.Stop();
                            if (!trialTimer.Disposed) trialTimer.Dispose();
                            trialTimer = null;
                        }
                    }
                    break;
            }
        }
        private CTimer trialTimer = null;
        internal void OnTrialExpired(object obj)
        {
            WriteLog("Trial mode has expired.");
            // Runs from the timer. Clearing isLicenced makes PrepareStringThenSend drop every
            // later command until a valid key is set.
            isLicenced = false;
            trialTimer = null; // Ensure its standing down.
        }
    }
}
