using System;
using System.Text;
using Crestron.SimplSharp.Cryptography;

namespace midaLio
{
    /// <summary>
    /// Class to handle the licence activation of the driver
    /// through licence server.
    /// </summary>
    internal sealed class LicenceManager : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Stored directly; the setter replaces any existing subscriber rather than combining with
        /// it.
        /// </summary>
        private EventHandler<LicenceStateChangedEventArgs> statusChanged;

        private bool isValid;

        private int cachedDays;

        #endregion

        #region Constructors

        /// <summary>
        /// Instantiates the instance with the licence configuration
        /// </summary>
        /// <param name="config">Licence configuration</param>
        public LicenceManager(LicenseConfig config) : this(
            config.GetProductName(),
            config.GetApiKey(),
            config.GetSecret(),
            config.IsPrimary(),
            config.IsAlternate()
        )
        { }

        /// <summary>
        /// Instantiates instance with the given details
        /// </summary>
        /// <param name="clientKey">Client key</param>
        /// <param name="productId">Product identifier</param>
        /// <param name="sharedSecret">Shared secret</param>
        /// <param name="limitEnforced">Licence count limit enforcement</param>
        /// <param name="trialEnabled">Trial availability</param>
        public LicenceManager(string clientKey, string productId, string sharedSecret, bool limitEnforced, bool trialEnabled)
        {
            // Static settings are applied before the shared instance is fetched and subscribed to
            // below.
            LicenceManager2.SetClientKey(clientKey);
            LicenceManager2.SetProductId(productId);
            LicenceManager2.SetSharedSecret(sharedSecret);
            LicenceManager2.SetLimitEnforced(limitEnforced);
            LicenceManager2.TrialEnabled = trialEnabled;

            // Subscription to license changes state
            LicenceManager2 stateSource = LicenceManager2.GetInstance();
            // The EventHandler<LicenceStateChangedEventArgs> constructor binds the (object, args)
            // overload, not the bool one. Dispose removes an equal delegate built the same way.
            stateSource.SetLicenceStateChanged(stateSource.GetLicenceStateChanged() + new EventHandler<LicenceStateChangedEventArgs>(OnLicenceStateChanged));

            // Subscription to usage reset
            LicenceManager2 usageSource = LicenceManager2.GetInstance();
            usageSource.SetUsageReset(usageSource.GetUsageReset() + new EventHandler(OnUsageReset));

            // Refresh registry state
            OnLicenceStateChanged(LicenceManager2.GetInstance().IncrementUsage());
        }

        #endregion

        #region Public EventHandlers

        /// <summary>
        /// Gets the handler for licence state change
        /// </summary>
        public EventHandler<LicenceStateChangedEventArgs> GetStatusChanged()
        {
            return statusChanged;
        }

        /// <summary>
        /// Sets the handler for licence state change
        /// </summary>
        public void SetStatusChanged(EventHandler<LicenceStateChangedEventArgs> handler)
        {
            statusChanged = handler;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the active flag
        /// </summary>
        public bool IsLicenceActive()
        {
            return isValid;
        }

        private void OnLicenceStateChanged(bool state)
        {
            // Only a real change raises the event. Since isValid starts false, a first false
            // result raises nothing.
            if (isValid != state)
            {
                isValid = state;
                RaiseStatusChanged();
            }
        }

        /// <summary>
        /// Gets valid flag
        /// </summary>
        public bool IsLicensed()
        {
            // Temp license state 
            bool tempLicence = IsLicenceActive() && LicenceManager2.GetInstance().GetLicenceStatus() != LicenceStatus.LicenceRevoked && LicenceManager2.GetInstance().GetLicenceStatus() != LicenceStatus.LicenceExpired;
            // Licensed when the status is NoLicence, a trial is active, or the active flag holds
            // with a status other than revoked or expired.
            bool isLicensed = ((LicenceManager2.GetInstance().GetLicenceStatus() == LicenceStatus.NoLicence) || IsInTrial()) | tempLicence;

            if (LicenceManager2.GetLimitEnforced())
            {
                // With the limit enforced, the cached day count must also not exceed the licence
                // count.
                return isLicensed && GetCachedDays() <= LicenceManager2.GetInstance().GetLicenceCount();
            }
            else
            {
                return isLicensed;
            }
        }

        /// <summary>
        /// Notifier of license state change
        /// </summary>
        public void RaiseStatusChanged()
        {
            if (GetStatusChanged() != null)
            {
                // The handler is read once here, so the call below uses the same delegate that was
                // tested.
                EventHandler<LicenceStateChangedEventArgs> handler = GetStatusChanged();
                LicenceStateChangedEventArgs args = new LicenceStateChangedEventArgs();
                args.SetIsValid(IsLicensed());
                args.SetIsTrialActive(LicenceManager2.GetInstance().IsTrialActive());
                // The count field is filled from GetDaysRemaining, which returns the licence
                // count.
                args.SetLicenceCount(GetDaysRemaining());
                args.SetStatus(GetLicenceState());
                handler(this, args);
            }
        }

        private void OnLicenceStateChanged(object sender, LicenceStateChangedEventArgs e)
        {
            RaiseStatusChanged();
        }

        /// <summary>
        /// Gets trial state
        /// </summary>
        public bool IsInTrial()
        {
            return LicenceManager2.GetInstance().IsTrialActive();
        }

        /// <summary>
        /// Get current state of the licensing
        /// </summary>
        public LicenceStatus GetLicenceState()
        {
            return LicenceManager2.GetInstance().GetLicenceStatus();
        }

        /// <summary>
        /// Gets the licence count
        /// </summary>
        public int GetDaysRemaining()
        {
            return LicenceManager2.GetInstance().GetLicenceCount();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Applies the offline key and checks whether TRIAL state can
        /// be elevated to a valid offline key given
        /// Note, this method will override the current system state
        /// </summary>
        /// <param name="offlineKey">Key received from manufacturer</param>
        public void ApplyOfflineKey(string offlineKey)
        {
            // A null or empty key returns before the status reset, so the current state is left as
            // it was.
            if (String.IsNullOrEmpty(offlineKey))
                return;

            // Reset status result
            LicenceManager2.GetInstance().ApplyStatusResult(null);

            // Don't apply if key not available
            if (LicenceManager2.GetInstance().GetLicenceStatus() == LicenceStatus.NoLicence)
            {
                // These checks read the status after the reset above. NoLicence and LicenceRevoked
                // both stop here with the state unchanged.
                return;
            }
            else if (LicenceManager2.GetInstance().GetLicenceStatus() == LicenceStatus.LicenceRevoked)
            {
                // Revoked - shouldn't be able to use offline key
                Logger.LogError(LicenceManager2.GetProductId(), "ApplyOfflineKey", "Offline key verification failed - Licence is revoked");
                return;
            }

            // The entered key is normalised before the comparison. The generated key is not.
            offlineKey = LicenceManager2.NormaliseMacAddress(offlineKey);

            // Perform hashing       
            MD5 md5 = MD5.Create();

            // The hash input is client key, processor id and shared secret, all lowercased. Only
            // the key and the secret are trimmed. It is encoded as ASCII.
            byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(
                string.Format("{0}{1}{2}",
                    LicenceManager2.GetClientKey().ToLower().Trim(),
                    LicenceManager2.GetInstance().GetProcessorId().ToLower(),
                    LicenceManager2.GetSharedSecret().ToLower().Trim())));

            char[] table = { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
            String newKey = String.Empty;

            // Each of the 16 hash bytes gives two characters, high nibble first, so the key is 32
            // characters long. For example, byte 0x3A maps to table[3] and then table[10].
            for (int i = 0; i < 32; i++)
            {
                newKey += table[i % 2 == 0 ? (hash[i / 2] >> 4) : (hash[i / 2] & 0xF)];
            }

            // Check offline key
            if (newKey == offlineKey)
            {
                Logger.LogNotice(LicenceManager2.GetProductId(), "ApplyOfflineKey", "Offline key applied successfully!");

                // Does this key elevate from trial?
                if (LicenceManager2.GetInstance().IsTrialActive())
                {
                    Logger.LogNotice(LicenceManager2.GetProductId(), "TrialState", "Elevating from trial state to valid offline key.");

                    // The trial is stopped before the state is set valid, so handlers see the
                    // trial as inactive.
                    LicenceManager2.GetInstance().StopTrial();
                }

                // Set for state change
                OnLicenceStateChanged(true);
                LicenceManager2.GetInstance().NotifyOfflineKeyEntered(offlineKey);
            }
            else
            {
                // A mismatch starts a trial and clears the active flag. The event fires only if
                // the flag was set.
                Logger.LogNotice(LicenceManager2.GetProductId(), "ApplyOfflineKey", "Invalid offline key entered [{0}] for MAC Address : {1}", offlineKey, LicenceManager2.GetInstance().GetProcessorId());

                // Reset values for enforcement
                LicenceManager2.GetInstance().StartTrial();

                // Invalidate licence
                OnLicenceStateChanged(false);
            }
        }

        /// <summary>
        /// Gets the cached day count
        /// </summary>
        public int GetCachedDays()
        {
            return cachedDays;
        }

        private void SetCachedDays(int days)
        {
            cachedDays = days;
        }

        /// <summary>
        /// Event handler for usage reset
        /// </summary>
        /// <param name="sender">Instance sending the event</param>
        /// <param name="e">Arguments</param>
        private void OnUsageReset(object sender, EventArgs e)
        {
            OnLicenceStateChanged(LicenceManager2.GetInstance().IncrementUsage());
        }

        /// <summary>
        /// Disposes event attachment
        /// </summary>
        public void Dispose()
        {
            LicenceManager2 stateSource = LicenceManager2.GetInstance();
            stateSource.SetLicenceStateChanged(stateSource.GetLicenceStateChanged() - new EventHandler<LicenceStateChangedEventArgs>(OnLicenceStateChanged));
            LicenceManager2 usageSource = LicenceManager2.GetInstance();
            usageSource.SetUsageReset(usageSource.GetUsageReset() - new EventHandler(OnUsageReset));
            // Usage is reset after both subscriptions are removed, so this manager's handlers do
            // not run for this reset.
            LicenceManager2.GetInstance().ResetUsage();
        }

        #endregion
    }
}
