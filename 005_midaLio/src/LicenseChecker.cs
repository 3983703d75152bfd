using System;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;

namespace midaLio
{
    /// <summary>
    /// Licence engine behind FutureAutomationProtocol, with only the members it calls. No licence server exists, so it
    /// makes no network call and is never licensed online. It is licensed only by an offline key, where the settings
    /// allow one, that checks out by the key scheme: the key of the settings' product name, this processor's serial
    /// number or MAC address and the product code. It gives no trial.
    /// </summary>
    internal sealed class LicenseChecker
    {
        private readonly ProtocolSettings _settings;
        private bool _offlineKeyValid;

        public LicenseChecker(ProtocolSettings settings)
        {
            _settings = settings;
        }

        public bool is_key_valid()
        {
            return _offlineKeyValid;
        }

        public void setOfflineKey(string key)
        {
            _offlineKeyValid = _settings.AllowOffline() && key != null && KeyMatches(key.Trim().ToUpper());
            if (_offlineKeyValid)
                DriverLog.Msg("LicenseChecker", "setOfflineKey", "Offline key accepted for {0}", _settings.ProductName());
            else
                DriverLog.Error("LicenseChecker", "setOfflineKey", "Offline key not valid for {0} on this processor", _settings.ProductName());
        }

        private bool KeyMatches(string key)
        {
            string name = _settings.ProductName().ToLower().Trim();
            string code = _settings.ProductCode().ToLower().Trim();
            foreach (string processor in new[] { ProcessorSerial(), ProcessorMac() })
            {
                if (!string.IsNullOrEmpty(processor) && ComputeKey(name + processor.ToLower() + code) == key)
                    return true;
            }
            return false;
        }

        private static string ProcessorSerial()
        {
            string reply = string.Empty;
            if (!CrestronConsole.SendControlSystemCommand("ver", ref reply))
                return string.Empty;
            Match match = Regex.Match(reply, @".+?\[.+#(.+?)\]");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        private static string ProcessorMac()
        {
            try
            {
                return CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0)
                    .ToLower().Replace(".", string.Empty).Replace("-", string.Empty).Replace(":", string.Empty);
            }
            catch (Exception e)
            {
                DriverLog.Error("LicenseChecker", "ProcessorMac", "Unable to resolve processor MAC address: {0}", e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// MD5 of the text, each nibble as a letter of the key alphabet, in eight dash-separated groups of four.
        /// </summary>
        private static string ComputeKey(string text)
        {
            const string alphabet = "ACEGJLNPRTVXBDFH";
            byte[] hash = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text));
            var key = new StringBuilder();
            for (int i = 0; i < 32; i++)
            {
                key.Append(alphabet[i % 2 == 0 ? hash[i / 2] >> 4 : hash[i / 2] & 0xF]);
                if (i % 4 == 3 && i != 31)
                    key.Append('-');
            }
            return key.ToString();
        }
    }
}
