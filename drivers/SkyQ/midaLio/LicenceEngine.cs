namespace midaLio
{
    using System;
    using Crestron.SimplSharp;
    using Zenvatix.SimplSharp;

    /// <summary>
    /// Licence engine behind LicenceManager, with only the members it calls. No licence server exists: it makes no
    /// network call and grants no server licence. It starts unlicensed; a licence comes only from an offline key that
    /// LicenceManager's check accepts, kept through the storage helpers. A trial of one hour runs only when
    /// SetTrialEnabled(true) asks for it.
    /// </summary>
    sealed class LicenceEngine
    {
        private const int TrialMinutes = 60;
        private static readonly object Padlock = new object();
        private static LicenceEngine? _instance;
        private static string _licenceKey = string.Empty;
        private static string _productName = string.Empty;
        private static string _applicationSecret = string.Empty;
        private static bool _trialEnabled;

        private readonly IStorageManager _storage = new CrestronLocalStorageHelper();
        private EventHandler<LicenceChangedEventArgs>? _licenceChanged;
        private EventHandler? _networkChanged;
        private LicenceStatus _status = LicenceStatus.LicenceInvalid;
        private bool _trial;
        private DateTime _trialEnds;

        private LicenceEngine()
        {
            if (_trialEnabled)
            {
                _trial = true;
                _trialEnds = DateTime.UtcNow.AddMinutes(TrialMinutes);
            }
        }

        public static bool DebugEnabled { get; set; }

        public static void SetLicenceKey(string? value)
        {
            _licenceKey = value ?? string.Empty;
        }

        public static string GetLicenceKey()
        {
            return _licenceKey;
        }

        public static void SetProductName(string? value)
        {
            _productName = value ?? string.Empty;
        }

        public static void SetApplicationSecret(string? value)
        {
            _applicationSecret = value ?? string.Empty;
        }

        public static string GetApplicationSecret()
        {
            return _applicationSecret;
        }

        public static void SetTrialEnabled(bool value)
        {
            _trialEnabled = value;
        }

        public static LicenceEngine Instance()
        {
            lock (Padlock)
            {
                return _instance ??= new LicenceEngine();
            }
        }

        public static string GetDriverName()
        {
            return _productName;
        }

        /// <summary>
        /// Brings an entered key to the form the offline check compares: without the dashes and spaces that group it,
        /// in upper case.
        /// </summary>
        public static string NormaliseKey(string key)
        {
            return key.Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
        }

        public EventHandler<LicenceChangedEventArgs>? GetLicenceChanged()
        {
            return _licenceChanged;
        }

        public void SetLicenceChanged(EventHandler<LicenceChangedEventArgs>? value)
        {
            _licenceChanged = value;
        }

        public EventHandler? GetNetworkChanged()
        {
            return _networkChanged;
        }

        public void SetNetworkChanged(EventHandler? value)
        {
            _networkChanged = value;
        }

        /// <summary>
        /// The key kept by StoreLicence, or null.
        /// </summary>
        public string? GetStoredLicence()
        {
            return _storage.Get<string>(StoreKey());
        }

        /// <summary>
        /// No other source of an offline key exists here (no licence file, no server), so there is none.
        /// </summary>
        public string? GetOfflineLicence()
        {
            return null;
        }

        public bool IsTrial()
        {
            return _trial && DateTime.UtcNow < _trialEnds;
        }

        public LicenceStatus GetStatus()
        {
            return _status;
        }

        public int GetStatusCode()
        {
            return (int)_status;
        }

        /// <summary>
        /// Refreshes the state from the clock: a trial whose hour is up ends.
        /// </summary>
        public void Refresh(object? state)
        {
            if (_trial && DateTime.UtcNow >= _trialEnds)
            {
                EndTrial();
            }
        }

        public string GetMacAddress()
        {
            return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
        }

        public void EndTrial()
        {
            _trial = false;
        }

        /// <summary>
        /// Keeps the offline key that the check accepted.
        /// </summary>
        public void StoreLicence(string key)
        {
            _storage.Set(StoreKey(), key);
            _status = LicenceStatus.Valid;
        }

        public void ClearLicence()
        {
            _storage.Clear(StoreKey());
            _status = LicenceStatus.LicenceInvalid;
        }

        /// <summary>
        /// Drops the handlers and lets the next Instance() start anew.
        /// </summary>
        public void Release()
        {
            _licenceChanged = null;
            _networkChanged = null;

            lock (Padlock)
            {
                if (_instance == this)
                {
                    _instance = null;
                }
            }
        }

        private static string StoreKey()
        {
            return _productName + ".Licence";
        }
    }
}
