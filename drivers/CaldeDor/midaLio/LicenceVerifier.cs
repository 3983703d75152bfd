/*
 * Checks a licence key against codes derived from the processor's identity. VerifyLicence reads
 * the serial number from the console's ver output and the Ethernet MAC. For each of these it
 * lower-cases plugin + identity + author and hashes the result with ComputeLicenceCode. The key
 * passes if, once upper-cased, it matches either code.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.Net.Https;
using System.Text;

namespace midaLio
{
	#region Validation

	static class LicenceVerifier
	{
		/// <summary>
		/// Turns the 16-byte MD5 of the ASCII string into 32 characters, one per nibble with the
		/// high nibble first, plus a dash after every fourth character, giving 39 characters in
		/// eight groups of four.
		/// </summary>
		static internal string ComputeLicenceCode(string inStr)
		{
			// Hash our source string
			MD5 _md5 = MD5.Create();
			byte[] bSource = System.Text.Encoding.ASCII.GetBytes(inStr);
			byte[] hash = _md5.ComputeHash(bSource);

			char[] characters = { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };

			// Write out Base16 output
			string output = string.Empty;
			for (int i = 0; i < 32; ++i)
			{
				// Even i takes the high nibble of byte i/2 and odd i the low nibble; each nibble,
				// 0 to 15, indexes the 16-entry table.
				output += characters[i % 2 == 0 ? hash[i / 2] >> 4 : hash[i / 2] & 15];
				// Dashes follow i = 3, 7, ..., 27; i = 31 is excluded, so there is no trailing
				// dash.
				if ((i % 4 == 3) && (i != 31))
					output += "-";
			}
			return output;
		}

		static internal bool VerifyLicence(string plugin, string author, string licInput)
		{
			// First of all, get both system serial and encoded MAC addresses
			string strSerial = string.Empty;

			try
			{
				string ver = string.Empty;
				if (CrestronConsole.SendControlSystemCommand("ver", ref ver))
				{
					// Captures the text between the last # and the closing bracket, e.g. "Name
					// [build #ABC123]" yields ABC123.
					System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex(".+?\\[.+#(.+?)\\]");

					var matches = rgx.Match(ver);
					if (matches.Success)
					{
						strSerial = matches.Groups[1].Value;
					}
				}
			}
			catch (Exception ex)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", plugin, ex.Message);
			}

			string strMAC = string.Empty;
			try
			{
				strMAC = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);

				// Remove all .'s, -'s and :'s
				strMAC = strMAC.ToLower();
				strMAC = strMAC.Replace(".", string.Empty);
				strMAC = strMAC.Replace("-", string.Empty);
				strMAC = strMAC.Replace(":", string.Empty);
			}
			catch (Exception ex)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", plugin, ex.Message);
			}

			// Do we have either to continue?
			if (string.IsNullOrEmpty(strSerial) && string.IsNullOrEmpty(strMAC))
			{
				ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", plugin, licInput);
				return false;
			}

			try
			{
				// Generate corresponding md5 codes and compare
				string forSerial = string.Format("{0}{1}{2}", plugin.ToLower().Trim(), strSerial.ToLower(), author.ToLower().Trim());
				string cmpSerial = midaLio.LicenceVerifier.ComputeLicenceCode(forSerial);
				string forMAC = string.Format("{0}{1}{2}", plugin.ToLower().Trim(), strMAC.ToLower(), author.ToLower().Trim());
				string cmpMAC = midaLio.LicenceVerifier.ComputeLicenceCode(forMAC);

				// Codes contain only upper-case letters and dashes, so upper-casing the key makes
				// the comparison case-insensitive.
				if (cmpSerial == licInput.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor serial number", plugin);
					return true;
				}
				else if (cmpMAC == licInput.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", plugin);
					return true;
				}


				ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}", plugin, licInput, strSerial);
			}
			catch (Exception ex)
			{
				ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}: {3}", plugin, licInput, strSerial, ex.Message);
			}

			return false;
		}

	}

	#endregion
}
