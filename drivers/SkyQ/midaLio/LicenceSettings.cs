namespace midaLio
{
    /// <summary>
    /// For simplifying the marshalling of constructor parameters.
    /// </summary>
    sealed class LicenceSettings
    {
        /// <summary>
        /// Licence key.
        /// </summary>
        private string? _licenceKey;

        /// <summary>
        /// Product name.
        /// </summary>
        private string? _productName;

        /// <summary>
        /// Application secret.
        /// </summary>
        private string? _applicationSecret;

        /// <summary>
        /// Enable or disable the trial.
        /// </summary>
        private bool _trialEnabled;

        /// <summary>
        /// Enable or disable debug logging.
        /// </summary>
        private bool _debugEnabled;

        /// <summary>
        /// Setters return nothing, so values are set one call at a time; any string that is not set
        /// stays null and is passed to LicenceEngine as null.
        /// </summary>
        public LicenceSettings()
        {
        }

        public string? GetLicenceKey()
        {
            return _licenceKey;
        }

        public void SetLicenceKey(string? value)
        {
            _licenceKey = value;
        }

        public string? GetProductName()
        {
            return _productName;
        }

        public void SetProductName(string? value)
        {
            _productName = value;
        }

        public string? GetApplicationSecret()
        {
            return _applicationSecret;
        }

        public void SetApplicationSecret(string? value)
        {
            _applicationSecret = value;
        }

        public bool IsTrialEnabled()
        {
            return _trialEnabled;
        }

        public void SetTrialEnabled(bool value)
        {
            _trialEnabled = value;
        }

        public bool IsDebugEnabled()
        {
            return _debugEnabled;
        }

        public void SetDebugEnabled(bool value)
        {
            _debugEnabled = value;
        }
    }

    /// <summary>
    /// Simple enum representing the licence
    /// validation state.
    /// </summary>
    enum LicenceStatus
    {
        /// <summary>
        /// Valid is 0, which ApplyOfflineKey relies on when it compares the status with 0.
        /// </summary>
        Valid,

        LicenceInvalid,

        BadApiKey,

        InvalidProduct,

        LicenceExpired,

        LicenceRevoked,

        NoContact
    }
}
