/*
 * Checks a licence key by recomputing it from the driver namespace, a serial key and an identifier
 * of the processor. VerifyLicence reads the processor serial from the console "ver" reply and the
 * MAC address from the Ethernet helper, hashes each with ComputeLicenceCode, and accepts the key
 * if either result matches. Either identifier may be missing; verification fails outright only
 * when both are.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;



namespace midaLio
{
    static class LicenceVerifier
    {
        /// <summary>
        /// Hashes the ASCII bytes of input with MD5 and writes the 16 bytes as 32 characters taken
        /// from a 16-entry table, high nibble first. A dash follows every fourth character except
        /// the last, giving eight groups of four and 39 characters in all.
        /// </summary>
        internal static string ComputeLicenceCode(string input)
        {
            byte[] encoded;
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                // Encoding.ASCII turns any non-ASCII character into '?', so such inputs hash the
                // same as their '?' forms.
                encoded = Encoding.ASCII.GetBytes(input);
                hash = md5.ComputeHash(encoded);
            }

            char[] hexChars =
            {
                'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P',
                'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H',
            };

            string result = string.Empty;
            int i;

            for (i = 0; i < 32; ++i)
            {
                // Even i uses the high nibble of byte i/2 and odd i the low one; for example, byte
                // 0x3F gives the table entries at index 3 and then 15.
                result += hexChars[(i & 1) == 0 ? hash[i / 2] >> 4 : hash[i / 2] & 15];
                if ((i & 3) == 3 && i != 31)
                {
                    result += "-";
                }
            }

            return result;
        }

        internal static Boolean VerifyLicence(string drvNameSpace, string serKey, string licKey, bool verbose = true)
        {
            string processorSerial = string.Empty;
            string processorMac = string.Empty;

            try
            {
                string response1 = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref response1))
                {
                    // Captures the text after the last '#' inside the bracketed part of the reply,
                    // up to the next ']'.
                    Regex re = new Regex(@".+?\[.+#(.+?)\]");
                    Match match = re.Match(response1);
                    if (match.Success)
                    {
                        processorSerial = match.Groups[1].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                if (verbose)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", drvNameSpace, ex.Message);
                }
            }

            try
            {
                processorMac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
                // Lowercased and stripped of dot, dash and colon separators, so one MAC gives the
                // same hash whatever its printed format.
                processorMac = processorMac.ToLower();
                processorMac = processorMac.Replace(".", String.Empty);
                processorMac = processorMac.Replace("-", String.Empty);
                processorMac = processorMac.Replace(":", String.Empty);
            }
            catch (Exception ex)
            {
                if (verbose)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", drvNameSpace, ex.Message);
                }
            }

            if ((String.IsNullOrEmpty(processorSerial)) && (String.IsNullOrEmpty(processorMac)))
            {
                if (verbose)
                {
                    ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", drvNameSpace, licKey);
                }
                return false;
            }

            try
            {
                // The namespace and serial key are lowercased and trimmed, while the processor
                // identifiers are only lowercased. The licence key is uppercased for the
                // comparison, so its case is ignored.
                string hash1 = ComputeLicenceCode(string.Format("{0}{1}{2}", drvNameSpace.ToLower().Trim(), processorSerial.ToLower(), serKey.ToLower().Trim()));
                string hash2 = ComputeLicenceCode(string.Format("{0}{1}{2}", drvNameSpace.ToLower().Trim(), processorMac.ToLower(), serKey.ToLower().Trim()));

                if (hash1 == licKey.ToUpper())
                {
                    // Success notices are logged whatever verbose says; failure messages appear
                    // only when verbose is true.
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", drvNameSpace);
                    return true;
                }
                else if (hash2 == licKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", drvNameSpace);
                    return true;
                }
                else
                {
                    if (verbose)
                    {
                        ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}'", drvNameSpace, licKey, processorMac);
                    }
                }
            }
            catch (Exception ex)
            {
                if (verbose)
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}': {3}", drvNameSpace, licKey, processorMac, ex.Message);
                }
            }
            return false;
        }
    }
}
