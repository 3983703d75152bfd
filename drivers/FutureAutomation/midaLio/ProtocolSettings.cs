/*
 * Settings bag handed to LicenseChecker's constructor: product code and name, heartbeat text, and
 * flags for requiring a license and allowing offline use. Each value is read by a no-argument
 * method and set by a one-argument overload. FutureAutomationProtocol fills it with a license not
 * required and offline use allowed. Unset strings stay null and unset flags stay false.
 */
namespace midaLio
{
    internal sealed class ProtocolSettings
    {
        private string _productCode;
        private string _productName;
        private string _heartbeatText;
        private bool _requireLicense;
        private bool _allowOffline;

        public ProtocolSettings()
        {
        }

        public string ProductCode()
        {
            return _productCode;
        }

        public void ProductCode(string productCode)
        {
            _productCode = productCode;
        }

        public string ProductName()
        {
            return _productName;
        }

        public void ProductName(string productName)
        {
            _productName = productName;
        }

        public string HeartbeatText()
        {
            return _heartbeatText;
        }

        public void HeartbeatText(string heartbeatText)
        {
            _heartbeatText = heartbeatText;
        }

        public bool RequireLicense()
        {
            return this._requireLicense;
        }

        public void RequireLicense(bool f)
        {
            this._requireLicense = f;
        }

        public bool AllowOffline()
        {
            return this._allowOffline;
        }

        public void AllowOffline(bool f)
        {
            this._allowOffline = f;
        }
    }
}
