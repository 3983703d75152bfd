/*
 * Ties a licence to the control processor. VerifyLicence reads the serial number from the ver
 * console reply and the MAC address of adapter 0. It hashes each one with the product name and
 * salt through ComputeLicenceCode, and accepts the key if it matches either code. If one
 * identifier cannot be read, the other can still be checked.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace midaLio
{
    internal static class Licence
    {
        /// <summary>
        /// Turns the 16-byte MD5 digest into 32 letters by mapping each byte's high nibble and then
        /// its low nibble through the alphabet below. For example, a first byte of 0x3A picks
        /// alphabet[3] and then alphabet[10].
        /// </summary>
        internal static string ComputeLicenceCode(string input)
        {
            MD5 hasher = MD5.Create();
            byte[] bytes = Encoding.ASCII.GetBytes(input);
            byte[] hash = hasher.ComputeHash(bytes);
            char[] alphabet = new char[16]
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
            string code = string.Empty;
            for (int i = 0; i < 32; i++)
            {
                code += alphabet[(i % 2 == 0) ? (hash[i / 2] >> 4) : (hash[i / 2] & 0xF)].ToString();
                // The test i % 4 == 3 places a dash after every fourth letter, and skipping i ==
                // 31 prevents a trailing dash. The result is 32 letters plus 7 dashes, 39
                // characters in all.
                if (i % 4 == 3 && i != 31)
                {
                    code += "-";
                }
            }
            return code;
        }

        internal static bool VerifyLicence(string productName, string salt, string licenceKey, bool logErrors)
        {
            string serialNumber = string.Empty;
            string macAddress = string.Empty;

            try
            {
                string response = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref response))
                {
                    // Captures the text after a '#' and before the closing ']' inside a bracketed
                    // part of the reply.
                    Regex commandResponseRegex = new Regex(".+?\\[.+#(.+?)\\]");
                    Match m = commandResponseRegex.Match(response);
                    if (m.Success)
                    {
                        serialNumber = m.Groups[1].Value;
                    }
                }
            }
            catch (System.Exception exx)
            {
                if (logErrors)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", productName, exx.Message);
                }
            }
            try
            {
                macAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
                // Lower-casing the MAC and stripping dots, dashes and colons gives one form
                // whatever separator the platform returns. This keeps the hashed input independent
                // of formatting.
                macAddress = macAddress.ToLower();
                macAddress = macAddress.Replace(".", string.Empty);
                macAddress = macAddress.Replace("-", string.Empty);
                macAddress = macAddress.Replace(":", string.Empty);
            }
            catch (System.Exception exx2)
            {
                if (logErrors)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", productName, exx2.Message);
                }
            }
            // Verification stops here only when both identifiers are missing. Otherwise both codes
            // are still computed.
            if (string.IsNullOrEmpty(serialNumber) && string.IsNullOrEmpty(macAddress))
            {
                if (logErrors)
                {
                    ErrorLog.Error("{0}: Cannot verify licence - unable to continue", productName);
                }
                return false;
            }
            try
            {
                string serialCode = ComputeLicenceCode(string.Format("{0}{1}{2}", productName.ToLower().Trim(), serialNumber.ToLower(), salt.ToLower().Trim()));
                string macCode = ComputeLicenceCode(string.Format("{0}{1}{2}", productName.ToLower().Trim(), macAddress.ToLower(), salt.ToLower().Trim()));
                // The key is upper-cased because ComputeLicenceCode produces only uppercase
                // letters. The dashes in the key must still match exactly.
                if (serialCode == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", productName);
                    return true;
                }
                if (macCode == licenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", productName);
                    return true;
                }
                if (logErrors)
                {
                    ErrorLog.Error("{0}: Licence verification failed for MAC '{1}'", productName, macAddress);
                }
            }
            catch (System.Exception ex)
            {
                if (logErrors)
                {
                    ErrorLog.Error("{0}: Licence verification failed for MAC '{1}': {2}", productName, macAddress, ex.Message);
                }
            }
            return false;
        }
    }
}
