/*
 * Checks a supplied licence key against keys derived from this processor's identity. It reads the
 * serial number from the console `ver` output and the MAC address of adapter 0. For each
 * identifier it hashes the device name, the identifier and the secret with `HashLicenceKey`. The
 * key is accepted when it equals either hash.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace midaLio
{
    internal static class LicenceVerifier
    {
        /// <summary>
        /// Turns the MD5 of the ASCII bytes into 32 characters. Each hash byte gives two
        /// characters, high nibble first, and each nibble indexes `KEY_MAP`; for example, byte
        /// `0x3C` gives indices 3 then 12.
        /// </summary>
        internal static string HashLicenceKey(string code)
        {
            var md5 = MD5.Create();
            var codeBytes = Encoding.ASCII.GetBytes(code);
            var hashBytes = md5.ComputeHash(codeBytes);

            char[] KEY_MAP = new char[16]
            {
                'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P',
                'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H'
            };

            var licenceKey = string.Empty;

            for (int i = 0; i < 32; i++)
            {
                // `i / 2` picks the hash byte; an even `i` takes its high four bits and an odd `i`
                // its low four bits.
                licenceKey += KEY_MAP[(i % 2 == 0) ? ((hashBytes[i / 2] >> 4) & 0xf) : (hashBytes[i / 2] & 0xf)];

                // A dash follows every fourth character except the last, giving eight groups of
                // four: 32 characters plus 7 dashes = 39.
                if (i % 4 == 3 && i != 31)
                {
                    licenceKey += "-";
                }
            }

            return licenceKey;
        }

        /// <summary>
        /// Returns false when neither identifier can be read or neither hash matches. `debug` only
        /// controls the warning and error entries; success notices are always written.
        /// </summary>
        internal static bool VerifyLicence(string deviceName, string secretKey, string suppliedKey, bool debug = false)
        {
            var processorSerial = string.Empty;
            var processorMac = string.Empty;

            try
            {
                string response = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref response))
                {
                    // Group 1 captures the text after a `#` inside square brackets up to the
                    // closing `]`. The greedy `.+` makes it the last `#` that still has a `]`
                    // after it.
                    var snPattern = ".+?\\[.+#(.+?)\\]";
                    var snRegex = new Regex(snPattern);
                    var snMatch = snRegex.Match(response);
                    if (snMatch.Success)
                    {
                        processorSerial = snMatch.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", deviceName, ex.Message);
                }
            }

            try
            {
                // The MAC address of adapter 0 is lowercased and its `.`, `-` and `:` separators
                // removed, so differently punctuated forms give the same input string.
                processorMac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);

                processorMac = processorMac.ToLower();
                processorMac = processorMac.Replace(".", string.Empty);
                processorMac = processorMac.Replace("-", string.Empty);
                processorMac = processorMac.Replace(":", string.Empty);
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", deviceName, ex.Message);
                }
            }

            // One missing identifier is tolerated; only when both are empty does verification give
            // up.
            if (string.IsNullOrEmpty(processorSerial) && string.IsNullOrEmpty(processorMac))
            {
                if (debug)
                {
                    ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", deviceName, suppliedKey);
                }

                return false;
            }

            try
            {
                // The name and secret are lowercased and trimmed, while the identifier is only
                // lowercased. An empty identifier still yields a string to hash.
                var strSerial = String.Format("{0}{1}{2}", deviceName.ToLower().Trim(), processorSerial.ToLower(), secretKey.ToLower().Trim());
                var serialLicenseKey = HashLicenceKey(strSerial);
                var strMAC = String.Format("{0}{1}{2}", deviceName.ToLower().Trim(), processorMac.ToLower(), secretKey.ToLower().Trim());
                var macLicenseKey = HashLicenceKey(strMAC);
                
                // Every `KEY_MAP` entry is an upper-case letter, so upper-casing the supplied key
                // makes its case irrelevant. A null supplied key throws here and ends in the
                // `catch`, returning false.
                if (serialLicenseKey == suppliedKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", deviceName);
                    return true;
                }

                if (macLicenseKey == suppliedKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", deviceName);
                    return true;
                }

                if (debug)
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}'", deviceName, suppliedKey, processorMac);
                }
            }
            catch (Exception ex)
            {
                if (debug)
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}': {3}", deviceName, suppliedKey, processorMac, ex.Message);
                }
            }

            return false;
        }
    }
}
