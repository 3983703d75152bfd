namespace midaLio
{
    using System;
    using System.Text;

    /// <summary>
    /// For simplifying the licence verification in the driver.
    /// </summary>
    sealed class LicenceManager : IDisposable
    {
        /// <summary>
        /// Licence state of play.
        /// </summary>
        private bool _isLicensed;

        /// <summary>
        /// Event handler to notify listeners when licence state changes
        /// </summary>
        private EventHandler<LicenceChangedEventArgs>? _licenseChecked;

        /// <summary>
        /// Number of failed licence checks.
        /// </summary>
        private int _failureCount;

        /// <summary>
        /// Purely for readability and brevity when setting up the
        /// verification handler.
        /// </summary>
        public LicenceManager(LicenceSettings options) :
            this(options.GetLicenceKey(), options.GetProductName(), options.GetApplicationSecret(), options.IsTrialEnabled(), options.IsDebugEnabled())
        {

        }

        /// <summary>
        /// Parameterized Constructor.
        /// </summary>
        /// <param name="licenceKey">The supplied licence key.</param>
        /// <param name="productName">The product name.</param>
        /// <param name="applicationSecret">The application secret.</param>
        /// <param name="trialEnabled">Whether the trial is enabled.</param>
        /// <param name="debugEnabled">Whether debug logging is enabled.</param>
        public LicenceManager(string licenceKey, string productName, string applicationSecret, bool trialEnabled, bool debugEnabled)
        {
            // The engine is set up through static setters, so every LicenceManager in the process
            // shares one key, product and secret.
            LicenceEngine.SetLicenceKey(licenceKey);
            LicenceEngine.SetProductName(productName);
            LicenceEngine.SetApplicationSecret(applicationSecret);
            LicenceEngine.SetTrialEnabled(trialEnabled);
            LicenceEngine.DebugEnabled = debugEnabled;
            var licence = LicenceEngine.Instance();
            // The handler is added to the engine's shared delegate and must be removed in Dispose
            // with an equal delegate.
            licence.SetLicenceChanged(licence.GetLicenceChanged() + new EventHandler<LicenceChangedEventArgs>(OnLicenceChanged));
            var network = LicenceEngine.Instance();
            network.SetNetworkChanged(network.GetNetworkChanged() + new EventHandler(OnNetworkChange));

            // Initial setup and validation.
            ApplyOfflineKey(LicenceEngine.Instance().GetStoredLicence());
            ApplyOfflineKey(LicenceEngine.Instance().GetOfflineLicence());
        }

        /// <summary>
        /// Gets the Licence State Changed event handler.
        /// </summary>
        public EventHandler<LicenceChangedEventArgs>? GetLicenceChanged()
        {
            return _licenseChecked;
        }

        /// <summary>
        /// Sets the Licence State Changed event handler.
        /// </summary>
        public void SetLicenceChanged(EventHandler<LicenceChangedEventArgs>? value)
        {
            _licenseChecked = value;
        }

        /// <summary>
        /// Public read only method to provide state of Licence Check.
        /// </summary>
        /// <returns></returns>
        public bool HasLicence()
        {
            // Trial mode alone is enough for HasLicence to return true.
            return _isLicensed || IsTrial();
        }

        /// <summary>
        /// Primary method to set the Licence Checked and have downstream
        /// events triggered.
        /// </summary>
        /// <param name="value">Licence Validation state.</param>
        public void SetLicensed(bool value)
        {
            if (_isLicensed != value)
            {
                _isLicensed = value;
            }

            // The event is raised on every call when there is a handler, even if the licensed
            // state did not change.
            if (GetLicenceChanged() == null)
            {
                return;
            }

            var handler = GetLicenceChanged();
            var args = new LicenceChangedEventArgs();
            args.SetLicensed(_isLicensed);
            args.SetValid(IsUsable());
            args.SetTrial(LicenceEngine.Instance().IsTrial());
            args.SetStatusCode(GetStatusCode());
            args.SetStatus(GetStatus());
            handler!.Invoke(this, args);
        }

        /// <summary>
        /// Whether the driver may be used.
        /// </summary>
        public bool IsUsable()
        {
            // HasLicence already includes trial mode. Usability is lost once the failure count is
            // higher than the engine's status code.
            return (HasLicence() || IsTrial()) && !(GetFailureCount() > LicenceEngine.Instance().GetStatusCode());
        }

        /// <summary>
        /// Whether the driver runs in trial mode.
        /// </summary>
        public bool IsTrial()
        {
            return LicenceEngine.Instance().IsTrial();
        }

        /// <summary>
        /// Current licence status.
        /// </summary>
        public LicenceStatus GetStatus()
        {
            return LicenceEngine.Instance().GetStatus();
        }

        /// <summary>
        /// Current licence status code.
        /// </summary>
        public int GetStatusCode()
        {
            return LicenceEngine.Instance().GetStatusCode();
        }

        /// <summary>
        /// Method to update licence passed in.
        /// </summary>
        /// <param name="newKey">Licence key to be applied.</param>
        public void ApplyOfflineKey(string? newKey)
        {
            // Null or empty keys are ignored, so nothing is cleared and no event is raised.
            if (string.IsNullOrEmpty(newKey))
            {
                return;
            }

            // Refreshes the engine before checking its status.
            LicenceEngine.Instance().Refresh(null);

            // Status 0 is Valid, the first enum value, so the key is not checked when the engine
            // already reports valid.
            if (LicenceEngine.Instance().GetStatus() 
                == 0)
            {
                return;
            }

            if (LicenceEngine.Instance().GetStatus() 
                == LicenceStatus.LicenceRevoked)
            {
                DebugLogger.LogError(LicenceEngine.GetDriverName(), "ApplyOfflineKey", "Offline key verification failed - Licence is revoked", new object[0]);
                return;
            }

            newKey = LicenceEngine.NormaliseKey(newKey);

            var md5Hash = Crestron.SimplSharp.Cryptography.MD5.Create();
            // The expected key depends on the licence key, the MAC address and the application
            // secret, all in lower case, so a key generated for one processor does not match
            // another.
            var inputMe = $"{LicenceEngine.GetLicenceKey().ToLower().Trim()}{LicenceEngine.Instance().GetMacAddress().ToLower()}{LicenceEngine.GetApplicationSecret().ToLower().Trim()}";
            var inputBytes = Encoding.ASCII.GetBytes(inputMe);
            var hash = md5Hash.ComputeHash(inputBytes);
            var chars = new[]
            {
                'A',
                'C',
                'E',
                'G',
                'J',
                'L',
                'N',
                'P',
                'R',
                'T',
                'V',
                'X',
                'B',
                'D',
                'F',
                'H'
            };

            var sb = string.Empty;

            // MD5 gives 16 bytes; each byte gives two characters, high nibble first, so 32 in
            // total. For example, byte 0x3A picks chars[3] and then chars[10].
            for (var i = 0; i < 32; i++)
            {
                // Convert to the appropriate character based on the first and second digit
                sb += chars[((i % 2) == 0 ? (hash[i / 2] >> 4) : (hash[i / 2] & 0xF))];
            }

            // Ordinal comparison after NormaliseKey, so the entered key must match the generated
            // characters exactly once normalised.
            if (sb == newKey)
            {
                DebugLogger.LogNotice(LicenceEngine.GetDriverName(), "ApplyOfflineKey", "Offline key applied successfully!", new object[0]);

                // Elevate trial state to constant state.
                if (LicenceEngine.Instance().IsTrial())
                {
                    DebugLogger.LogNotice(LicenceEngine.GetDriverName(), "TrialState", "Elevating from trial state to valid offline key.", new object[0]);
                    LicenceEngine.Instance().EndTrial();
                }

                SetLicensed(true);
                // Stored only after a match, so OnNetworkChange re-applies only a key that was
                // accepted.
                LicenceEngine.Instance().StoreLicence(newKey);
            }
            else
            {
                DebugLogger.LogNotice(LicenceEngine.GetDriverName(), "ApplyOfflineKey", "Invalid offline key entered for MAC Address : {0}", new object[] { LicenceEngine.Instance().GetMacAddress() });
                // A mismatch also clears any previously stored licence.
                LicenceEngine.Instance().ClearLicence();
                SetLicensed(false);
            }
        }

        /// <summary>
        /// Handles licence changes raised by the licence engine.
        /// </summary>
        private void OnLicenceChanged(object sender, LicenceChangedEventArgs args)
        {
            SetLicensed(args.GetLicensed());
        }

        /// <summary>
        /// Number of failed licence checks.
        /// </summary>
        public int GetFailureCount()
        {
            return _failureCount;
        }

        private void SetFailureCount(int value)
        {
            _failureCount = value;
        }

        /// <summary>
        /// Re-applies the stored licence when the network changes.
        /// </summary>
        private void OnNetworkChange(object sender, EventArgs args)
        {
            ApplyOfflineKey(LicenceEngine.Instance().GetStoredLicence());
        }

        /// <summary>
        /// Dispose override for removing event handlers in
        /// verification library.
        /// </summary>
        public void Dispose()
        {
            var licence = LicenceEngine.Instance();
            // Removal works with a new delegate because delegates with the same target and method
            // compare equal.
            licence.SetLicenceChanged(licence.GetLicenceChanged() - new EventHandler<LicenceChangedEventArgs>(OnLicenceChanged));
            var network = LicenceEngine.Instance();
            network.SetNetworkChanged(network.GetNetworkChanged() - new EventHandler(OnNetworkChange));

            // Released last, after both handlers have been removed.
            LicenceEngine.Instance().Release();
        }
    }
}
