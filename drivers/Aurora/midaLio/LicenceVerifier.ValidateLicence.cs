namespace midaLio {
  using Crestron.RAD.Common.BasicDriver;
  using Crestron.RAD.Common.Interfaces;
  using Crestron.RAD.Common.Transports;
  using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
  using System;
  using System.Diagnostics;
  using System.Reflection;
  using System.Runtime.CompilerServices;
  using System.Text;

  using System.Text.RegularExpressions;
  using Crestron.SimplSharp;
  using Crestron.SimplSharp.Cryptography;
  using midaLio;


  internal static partial class LicenceVerifier
    {
        /// <summary>
        /// Compute licence code from the given input string
        /// </summary>
        internal static string ComputeLicenceCode(string input)
        {
            // Expand 128-bit hash into 32 characters from a set of 16 letters, grouped in fours
            MD5 md5 = MD5.Create();
            int i;
            string code;
            byte[] hash;
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(input);
            hash = md5.ComputeHash(bytes);
            char[] alphabet = { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
            code = string.Empty;
            for (i = 0; i < 32; i++)
            {
                code += alphabet[((i % 2) == 0) ? (hash[i / 2] >> 4) : (hash[i / 2] & 0x0f)];
                if (i % 4 == 3 && i != 31)
                {
                    code += '-';
                }
            }
            return code;
        }

        /// <summary>
        /// Compute and verify licence
        /// </summary>
        /// <param name="device">The device type for which the licence key is required</param>
        /// <param name="module">The module name, included in the hashed string</param>
        /// <param name="licence">The 128-bit licence key - expected to be 32 characters separated by '-'</param>
        /// <param name="debug">If true then log errors, else be silent about verification failures</param>
        /// <returns>True if licence verification succeeds</returns>
        /// <remarks>Verifies against the processor serial number, then against the processor MAC address.</remarks>
        internal static bool ValidateLicence(string device, string module, string licence, bool debug)
        {
            string serial = string.Empty;
            string mac;
            mac = string.Empty;

            // Strategy is to obtain MAC and serial number of processor
            // We'll use both and deem success if either is enough to verify the licence key
            try
            {
                string s = string.Empty;
                if (CrestronConsole.SendControlSystemCommand("ver", ref s))
                {
                    Regex r = new Regex(@".+?\[.+#(.+?)\]");

                     Match m = r.Match(s);
                    if (m.Success)
                    {
                        serial = m.Groups[1].Value;
                    }
                }
            }
            catch (Exception e)
            {
                if (debug)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", device, e.Message);
                }
            }

            try
            {
                mac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);

                mac = mac.ToLower();
                mac = mac.Replace(".", string.Empty);
                mac = mac.Replace("-", string.Empty);
                mac = mac.Replace(":", string.Empty);

            }
            catch (Exception e)
            {
                if (debug)
                {
                    ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", device, e.Message);
                }
            }

            if (string.IsNullOrEmpty(serial) && string.IsNullOrEmpty(mac))
            {
                // Nothing available to generate the licence code from
                if (debug)
                {
                    ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", device, licence);
                }
                return false;
            }

            try
            {
                // String to hash is composed of:
                //   1) Device type
                //   2) Processor serial or MAC address of processor
                //   3) Module name
                string serialCode = LicenceVerifier.ComputeLicenceCode(string.Format("{0}{1}{2}", device.ToLower().Trim(), serial.ToLower(), module.ToLower().Trim()));
                string macCode = LicenceVerifier.ComputeLicenceCode(string.Format("{0}{1}{2}", device.ToLower().Trim(), mac.ToLower(), module.ToLower().Trim()));

                if (serialCode == licence.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor serial number", device);
                    return true;
                }

                if (macCode == licence.ToUpper())
                {
                    ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", device);
                    return true;
                }

                if (debug)
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}'", device, licence, mac);
                }
            }
            catch (Exception e)
            {
                if (debug)
                {
                    ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}': {3}", device, licence, mac, e.Message);
                }
            }

            return false;
        }
    }
}
