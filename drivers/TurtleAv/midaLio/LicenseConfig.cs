/*
 * Holds the settings passed to LicenceManager: a product name, an API key, a secret and two flags,
 * each read and written through a paired method with no checks. The constructor sets nothing, so
 * the strings stay null and the flags false until the setters run.
 */
using Newtonsoft.Json;

namespace midaLio
{
    internal sealed class LicenseConfig
    {
        private string _ProductName;
        private string _ApiKey;
        private string _Secret;
        private bool _Primary;
        private bool _Alternate;

        public LicenseConfig()
        {
        }

        public string GetApiKey() { return _ApiKey; }
        public void SetApiKey(string value) { _ApiKey = value; }

        public string GetProductName() { return _ProductName; }
        public void SetProductName(string value) { _ProductName = value; }

        public string GetSecret() { return _Secret; }
        public void SetSecret(string value) { _Secret = value; }

        public bool IsPrimary() { return _Primary; }
        public void SetPrimary(bool value) { _Primary = value; }

        public bool IsAlternate() { return _Alternate; }
        public void SetAlternate(bool value) { _Alternate = value; }
    }

}
