/*
 * Derives licence keys from the processor's identity and compares them with a supplied key.
 * IsLicenceValid reads the processor serial from the console's ver output and the MAC address of
 * Ethernet adapter 0. It builds a driver name + identifier + driver type string from each, and
 * accepts the key if it matches the key computed from either one. ComputeLicenceKey turns a string
 * into an MD5-based key made of letters in dash-separated groups.
 */
using System;
using System.Text;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp;
using System.Text.RegularExpressions;

namespace midaLio
{
    static class LicenceVerifier
    {
        internal static string ComputeLicenceKey(string source)
        {
            int i;
            string fin = string.Empty;

            var md5 = MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(source);
            byte[] hash = md5.ComputeHash(inputBytes);
            char[] pattern = new char[]
                {
                'A','C','E','G','J','L','N','P','R','T','V','X',
                'B','D','F','H'
                };
            fin = string.Empty;
            // Each of the 16 hash bytes gives two characters, high nibble first, and each nibble
            // (0-15) indexes the 16-letter table. A dash follows every fourth character except the
            // last, giving 8 groups of 4 letters, 39 characters in all.
            for (i = 0; i < 32; i++)
            {
                fin += pattern[i % 2 == 0 ? hash[i / 2] >> 4 : hash[i / 2] & 0xF];
                if (i % 4 == 3 && i != 31)
                    fin += "-";
            }
            return fin;
        }

        internal static bool IsLicenceValid(string sDriverName, string sDriverType, string sLicenceKey)
        {
            bool fin = false;
            string procSerial = string.Empty;
            string procMac = string.Empty;
            try
            {
                string returnvalue = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref returnvalue))
                {
                    // Captures, as the serial number, the text after the last # inside the square
                    // brackets of the version response.
                    System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(".+?\\[.+#(.+?)\\]");
                    Match aMatch = r.Match(returnvalue);
                    if (aMatch.Success)
                    {
                        procSerial = aMatch.Groups[1].Value;
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", sDriverName, exc.Message);
            }

            try
            {
                const CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET WhichParameter = CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS;
                procMac = CrestronEthernetHelper.GetEthernetParameter(WhichParameter, 0);
                // Normalised to lowercase with separators removed, so the key does not depend on
                // how the MAC address is formatted.
                procMac = procMac.ToLower();
                procMac = procMac.Replace(".", string.Empty);
                procMac = procMac.Replace("-", string.Empty);
                procMac = procMac.Replace(":", string.Empty);
            }
            catch (Exception exc)
            {
                ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", sDriverName, exc.Message);
            }

            // Gives up only when both lookups have failed; one identifier is enough to go on.
            if (string.IsNullOrEmpty(procSerial) && string.IsNullOrEmpty(procMac))
            {
                ErrorLog.Error("{0}: Cannot verify licence - unable to continue", sDriverName);
                return false;
            }

            try
            {
                // Name and type are lowercased and trimmed, so the key ignores their case and
                // surrounding spaces.
                string check1 = string.Format("{0}{1}{2}", sDriverName.ToLower().Trim(), procSerial.ToLower(), sDriverType.ToLower().Trim());
                string md5Result1 = LicenceVerifier.ComputeLicenceKey(check1);

                string check2 = string.Format("{0}{1}{2}", sDriverName.ToLower().Trim(), procMac.ToLower(), sDriverType.ToLower().Trim());
                string md5Result2 = LicenceVerifier.ComputeLicenceKey(check2);

                // The computed key is all uppercase, so uppercasing the supplied key makes the
                // comparison case-insensitive. A null key throws here and ends in the catch,
                // returning false.
                if (md5Result1 == sLicenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", sDriverName);
                    fin = true;
                }
                else if (md5Result2 == sLicenceKey.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", sDriverName);
                    fin = true;
                }
                else
                {
                    ErrorLog.Error("{0}: Licence verification failed for serial #{1}", sDriverName, procSerial);
                }
            }
            catch (Exception e)
            {
                ErrorLog.Error("{0}: Licence verification failed for serial #{1}: {2}", sDriverName, procSerial, e.Message);
            }
            return fin;
        }
    }
}
