namespace midaLio
{
    /// <summary>
    /// Licence engine behind FutureAutomationProtocol, with only the members it calls. No licence server exists, so it
    /// makes no network call and is never licensed online, and no key scheme is known here: it refuses every offline
    /// key. It gives no trial.
    /// </summary>
    internal sealed class LicenseChecker
    {
        private readonly ProtocolSettings _settings;

        public LicenseChecker(ProtocolSettings settings)
        {
            _settings = settings;
        }

        public bool is_key_valid()
        {
            return false;
        }

        public void setOfflineKey(string key)
        {
            DriverLog.Error("LicenseChecker", "setOfflineKey", "Offline key not valid for {0} on this processor", _settings.ProductName());
        }
    }
}
