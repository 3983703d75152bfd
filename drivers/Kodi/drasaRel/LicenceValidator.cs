using System;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using Crestron.SimplSharp.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace drasaRel
{
    /// <summary>
    /// Checks licence keys built from the module name, the product code and either the processor
    /// serial number or its MAC address.
    /// </summary>
    internal static class LicenceValidator
    {
        /// <summary>
        /// Turns the MD5 hash of the ASCII text into one table letter per nibble. For example, 16
        /// bytes give 32 letters in 8 dash-separated groups of four, 39 characters in all.
        /// </summary>
        internal static string ComputeHashKey(string plaintext)
        {
            MD5 md5 = MD5.Create();
            byte[] hashBytes = md5.ComputeHash(Encoding.ASCII.GetBytes(plaintext));

            string encrypted = string.Empty;
            char[] tK = { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };

            for (int i = 0; i < 32; i++)
            {
                // Even positions take the high nibble of byte i/2 and odd positions its low
                // nibble, so each byte yields two letters in order.
                encrypted += tK[((i % 2 == 0) ? (hashBytes[i / 2] >> 4) : (hashBytes[i / 2] & 0x0F))];
                // A dash follows every fourth letter except the last.
                if (i % 4 == 3 && i != 31) encrypted += "-";
            }
            return encrypted;
        }



        /// <summary>
        /// Returns true only when the code matches the key for the serial number or the key for the
        /// MAC address.
        /// </summary>
        internal static bool ValidateLicence(string moduleClassName, string productCode, string licenceCode) 
		{
            string SERIALNUMBER = string.Empty;        // ProcessorSerial
            string MACADDRESS = string.Empty;          // ProcessarMAC
            
			SERIALNUMBER = string.Empty;
			MACADDRESS = string.Empty;

			// Try to get the processor serial number
			try 
			{
				string consoleOutput = string.Empty;
                // The serial number is the text after '#' inside the first bracketed part of the
                // "ver" output. If nothing matches, it stays empty.
                if (CrestronConsole.SendControlSystemCommand("ver", ref consoleOutput) == true)
                {
                    var rx = new Regex(@".+?\[.+#(.+?)\]");

                    Match match = rx.Match(consoleOutput);

                    if (match.Success)
                       SERIALNUMBER = match.Groups[1].Value;
                }
			}
			catch(Exception ex)
			{
				// Could not try to get the processor serial number
				ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", moduleClassName, ex.Message);
			}

			// Try to get the processor ETH-0 MAC address
			try 
			{
                MACADDRESS = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
                // Lowercasing and removing separators makes the key the same whichever separator
                // format the MAC is reported in.
                MACADDRESS = MACADDRESS.ToLower();
                MACADDRESS = MACADDRESS.Replace(".", string.Empty);
                MACADDRESS = MACADDRESS.Replace("-", string.Empty);
                MACADDRESS = MACADDRESS.Replace(":", string.Empty);
			}
			catch(Exception ex)
			{
				// Could not the processor ETH-0 MAC address
				ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", moduleClassName, ex.Message);
			}

			// Check to see if we could resolve either the 
			// processor serial number or the ETH-0 MAC
			// if we cannot, ... we have to fail the credential
			// check and stop the module from loading.
            if (string.IsNullOrEmpty(SERIALNUMBER) && string.IsNullOrEmpty(MACADDRESS))
            {
				// Neither the processor serial number nor the
				// eth-0 MAC address can be resovled, 
				// no point in continuing beyond this point.
				ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue",moduleClassName,licenceCode);
                return false;
            }            

            try
            {
				// We are able to resolve some of the required processor
				// credentials, ...
				// __________________________________
				string PassKeyA = string.Format("{0}{1}{2}", moduleClassName.ToLower().Trim(), SERIALNUMBER.ToLower(), productCode.ToLower().Trim());
				// Module name and product code are trimmed and lowercased. The supplied code is
				// uppercased before comparison, so its case does not matter, but it must include
				// the dashes.
				string PassKeyB = LicenceValidator.ComputeHashKey(PassKeyA);
				// __________________________________
				string PassKeyC = string.Format("{0}{1}{2}", moduleClassName.ToLower().Trim(), MACADDRESS.ToLower(), productCode.ToLower().Trim());
				string PassKeyD = LicenceValidator.ComputeHashKey(PassKeyC);
				// __________________________________

				// Try the key that is based upon the serial number first.
				if (PassKeyB == licenceCode.ToUpper())
				{
					// The key provided matches our generated key for this 
					// processor serial number.
					ErrorLog.Notice("{0}: Licence verification successful against processor serial number",moduleClassName);
					return true;
				}

				// Try the key that is based upon the MAC address next.
				if (PassKeyD == licenceCode.ToUpper())
				{
					// The key provided matches our generated key for this 
					// processor ETH-0 MAC address.
					ErrorLog.Notice("{0}: Licence verification successful against processor MAC address",moduleClassName);
					return true;
				}

				ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}", moduleClassName, licenceCode, SERIALNUMBER);
            }
            catch (Exception e)
            {
                ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}: {3}", moduleClassName, licenceCode, SERIALNUMBER, e.Message);
            }
            return false;

        }


    }

}
