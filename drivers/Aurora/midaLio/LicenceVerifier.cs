/*
 * Checks a licence key against keys derived from the processor it runs on. VerifyLicence reads two
 * identifiers, the value captured from the console "ver" reply and the MAC address of Ethernet
 * adapter 0, and returns false if neither can be read. For each identifier it hashes device type,
 * identifier and mask into a key with ComputeLicenceKey, and accepts the input if it matches
 * either key after uppercasing. Failures and exceptions return false, and are logged only when
 * verbose is set.
 */
namespace midaLio
{
    using Crestron.SimplSharp;
    using Crestron.SimplSharp.Cryptography;
    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    internal static partial class LicenceVerifier
    {
        /// <summary>
        /// Turns the 16 MD5 bytes into 32 letters, one for each 4-bit nibble with the high nibble
        /// of each byte first, looked up in a 16-letter table. A dash follows every fourth letter
        /// except the last, giving 8 groups of 4 and 39 characters in all. For example, a first
        /// hash byte of 0x3A selects table entries 3 and then 10.
        /// </summary>
        internal static string ComputeLicenceKey(string value)
        {
            var ab = "ACEGJLNPRTVXBDFH".ToCharArray();
            var df = MD5.Create();
            var ba = Encoding.ASCII.GetBytes(value);
            var he = df.ComputeHash(ba);
            var gh = string.Empty;

            for (var idx = 0; idx < 32; idx++)
            {
                gh = gh + ab[idx % 2 == 0 ? he[idx / 2] >> 4 : (he[idx / 2] & 15)];
                // Indexes 3, 7, … 27 get a dash; 31 is excluded, so the key has no trailing dash.
                if (idx % 4 == 3 && idx != 31)
                    gh = gh + "-";
            }
            return gh;
        }

        internal static bool VerifyLicence(
            string devType,
            string pwMask,
            string key,
            bool verbose)
        {
            var cfm = string.Empty;
            var mac = string.Empty;

            try
            {
                var csr = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref csr))
                {
                    // Captures the text between the last '#' that is followed by a ']' and that
                    // ']'. If there is no match, the identifier stays empty.
                    var cRegex = new Regex(@".+?\[.+#(.+?)\]");
                    var m = cRegex.Match(csr);
                    if (m.Success)
                    {
                        cfm = m.Groups[1].Value;
                    }
                }
            }
            catch (Exception e)
            {
                if (verbose)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", devType, e.Message);
                }
            }

            try
            {
                mac = CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
                // Lowercasing and removing '.', '-' and ':' make the same MAC give the same key
                // whatever separator format is returned.
                mac = mac.ToLower();
                mac = mac.Replace(".", string.Empty);
                mac = mac.Replace("-", string.Empty);
                mac = mac.Replace(":", string.Empty);
            }
            catch (Exception e)
            {
                if (verbose)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", devType, e.Message);
                }
            }

            // With neither identifier, there is nothing to tie a key to this processor.
            if (string.IsNullOrEmpty(cfm) && string.IsNullOrEmpty(mac))
            {
                if (verbose)
                {
                    ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", devType, key);
                }
                return false;
            }

            try
            {
                // Device type and mask are lowercased and trimmed, so their case and surrounding
                // spaces do not change the result.
                var A = ComputeLicenceKey(string.Format("{0}{1}{2}", devType.ToLower().Trim(), cfm.ToLower(), pwMask.ToLower().Trim()));
                var B = ComputeLicenceKey(string.Format("{0}{1}{2}", devType.ToLower().Trim(), mac.ToLower(), pwMask.ToLower().Trim()));

                // Uppercasing the input makes letter case irrelevant, but the dashes must sit in
                // the same places. A null key throws here and ends in the catch below, which
                // returns false.
                if (A == key.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", devType);
                    return true;
                }

                if (B == key.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", devType);
                    return true;
                }

                if (verbose)
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}'", devType, key, mac);
                }
            }
            catch (Exception e)
            {
                if (verbose)
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}': {3}", devType, key, mac, e.Message);
                }
            }

            return false;
        }
    }
}
