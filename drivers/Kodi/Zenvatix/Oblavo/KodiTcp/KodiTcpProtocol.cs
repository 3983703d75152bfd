/*
 * Wraps each outgoing command in a JSON-RPC 2.0 envelope and allows sending only while a
 * registration flag is set. A "LicKey" user attribute runs the licence check. If the check fails,
 * sending is still allowed, and a one-hour timer starts whose callback clears the flag. After
 * that, commands are dropped, yet the send call still reports true. A valid key sets the flag and
 * cancels any pending trial timer.
 */
using Crestron.RAD.Common.Attributes.ProgrammingInterface;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;
using Crestron.RAD.DeviceTypes.VideoServer;
using drasaRel;

namespace Zenvatix.Oblavo.KodiTcp
{
    public class KodiTcpProtocol : AVideoServerProtocol
    {
        #region privates

        /// <summary>
        /// Holds the standard command of the last set that was actually sent; it is written only in
        /// PrepareStringThenSend.
        /// </summary>
        private StandardCommandsEnum _storedCommand;
        /// <summary>
        /// Starts false, so every command is dropped until a LicKey attribute has been handled.
        /// </summary>
        private bool isRegistered;

        /// <summary>
        /// The 1 hour trial expiry timer
        /// </summary>
        private CTimer trialExpiryTimer;
        #endregion      

        /// <summary>
        /// Initializes a new instance of the <see cref="KodiTcpProtocol"/> class.
        /// </summary>
        /// <param name="transport">The transport.</param>
        /// <param name="id">The id.</param>
        public KodiTcpProtocol(ISerialTransport transport, byte id)
            : base(transport, id)
        {
		
        }

        /// <summary>
        /// Prepares the string then send.
        /// </summary>
        /// <param name="commandSet">Name of the command set.</param>
        /// <returns></returns>
        protected override bool PrepareStringThenSend(CommandSet commandSet)
        {
            // While the flag is unset, nothing is sent, and the method still returns true.
            if (isRegistered)
            {
                _storedCommand = commandSet.StandardCommand;
                // The command must already be a bare JSON member list without braces, e.g.
                // "method":"X" becomes {"jsonrpc":"2.0","id":1,"method":"X"}; the id is always 1.
                commandSet.Command = "{\"jsonrpc\":\"2.0\",\"id\":1," + commandSet.Command + "}";
                return base.PrepareStringThenSend(commandSet);
            }

            return true;
        }

        #region Timer

        private CTimer GetTrialExpiryTimer()
        {
            return trialExpiryTimer;
        }

        private void SetTrialExpiryTimer(CTimer value)
        {
            trialExpiryTimer = value;
        }

        /// <summary>
        /// Runs when the one-hour trial timer fires and turns sending off until a valid key
        /// arrives.
        /// </summary>
        internal void TrialExpiredCallback(object hour)
        {
            Log("Trial mode has expired.");
            isRegistered = false;
            SetTrialExpiryTimer(null);
        }

        #endregion

        /// <summary>
        /// Handles the licence key attribute.
        /// </summary>
        /// <param name="attributeId"></param>
        /// <param name="attributeValue"></param>
        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            string key;
            switch (attributeId)
            {
                case "LicKey":
                    // Null becomes an empty string, so both the log line and the validator receive
                    // a non-null key.
                    key = string.IsNullOrEmpty(attributeValue) ? "" : attributeValue;
					Log(string.Format("Validating licence key: '{0}'", key));
					isRegistered = LicenceValidator.ValidateLicence("Kodi", "KnockoffNetflix", key);

					if (!isRegistered)
                    {
                        Log("Licence Check Failed - Falling back to trial mode");
                        // Trial mode still allows sending; the timer's 3600000 ms equals 1 hour,
                        // after which TrialExpiredCallback clears the flag.
                        isRegistered = true;
                        SetTrialExpiryTimer(new CTimer(TrialExpiredCallback, 3600000));
                    }

                    else
                    {
                        isRegistered = true;

                        // Stopping and disposing any pending trial timer keeps its callback from
                        // later clearing the flag that a valid key has set.
                        if (GetTrialExpiryTimer() != null)
                        {
                            GetTrialExpiryTimer().Stop();
                            if (!GetTrialExpiryTimer().Disposed)
                                GetTrialExpiryTimer().Dispose();
                            SetTrialExpiryTimer(null);
                        }
                    }
                    break;
            }

        }
    }
}
