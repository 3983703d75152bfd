using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace midaLio
{
    /// <summary>
    /// Handles the comparisons and checks of licence keys
    /// </summary>
    internal static class LicenceValidator
    {
        /// <summary>
        /// Create Licence key from a message
        /// </summary>
        /// <param name="message">The message to build the key from</param>
        /// <returns></returns>
        internal static string ComputeKey(string message)
        {
            byte[] hash;
            int i;
            string result = string.Empty;
            MD5 md5Hash = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = Encoding.ASCII.GetBytes(message);
            hash = md5Hash.ComputeHash(data);

            char[] alphabet = new char[16] { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };

            // run using Crestron crippled MD5 implementation
            result = string.Empty;
            for (i = 0; i < 32; i++)
            {
                result += alphabet[(i % 2 == 0 ? (hash[i / 2] >> 4) : (hash[i / 2] & 15))];
                if ((i % 4 == 3) && (i != 31))
                    result += "-";
            }

            return result;
        }

        /// <summary>
        /// Test a licence key against a known program name and salt code
        /// </summary>
        /// <param name="productName">Name of the program</param>
        /// <param name="salt">The key used to encrypt the message</param>
        /// <param name="licenceKey">optional licence key to test against</param>
        /// <returns></returns>
        internal static bool VerifyLicence(string productName, string salt, string licenceKey)
        {
            string serial = string.Empty;       // processor serial number
            string macAddress = string.Empty;   // processor MAC address

            Regex regex = new Regex(@".+?\[.+#(.+?)\]");
            Match match;

            // attempt to resolve via console command
            try
            {
                string response = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref response))
                {
                    match = regex.Match(response);
                    if (match.Success)
                        serial = match.Groups[1].Value;
                }
            }
            catch (Exception e)
            {
                ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", productName, e.Message);
            }

            try
            {
                macAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0); // nice API

                // remove formatting from MAC address
                macAddress = macAddress.ToLower();
                macAddress = macAddress.Replace(".", string.Empty);
                macAddress = macAddress.Replace("-", string.Empty);
                macAddress = macAddress.Replace(":", string.Empty);
            }
            catch (Exception e2)
            {
                ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", productName, e2.Message);
            }

            // check serial available at this point, otherwise exit
            if (String.IsNullOrEmpty(serial) && String.IsNullOrEmpty(macAddress))
            {
                ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", productName, licenceKey);
                return false;
            }

            bool passed = false;
            try
            {
                // build test message
                string testMessage = string.Format("{0}{1}{2}", productName.ToLower().Trim(), serial.ToLower(), salt.ToLower().Trim());
                string testKey = LicenceValidator.ComputeKey(testMessage);


                // build test message
                string testMessage2 = string.Format("{0}{1}{2}", productName.ToLower().Trim(), macAddress.ToLower(), salt.ToLower().Trim());
                string testKey2 = LicenceValidator.ComputeKey(testMessage2);

                // check
                if (testKey == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", productName);
                    passed = true;
                }
                else if (testKey2 == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", productName);
                    passed = true;
                }
                else
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}", productName, licenceKey, serial);
                }

            }
            catch (Exception e)
            {
                ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}: {3}", productName, licenceKey, serial, e.Message);
            }

            return passed;
        }
    }
}
