/*
 * Checks a licence key against this processor. It reads the serial number from the console "ver"
 * reply and the first Ethernet MAC address. For each, it MD5-hashes product, identifier and salt,
 * and it accepts the key if the key matches either hash as formatted by ComputeLicenceKey. Either
 * identifier alone is enough, and failures are logged rather than thrown.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;

namespace welraVio
{
	static class LicenceVerifier
	{
		internal static string ComputeLicenceKey(string input)
		{
			// Use input string to calculate MD5 hash
			MD5 md5 = MD5.Create();
			byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
			byte[] hashBytes = md5.ComputeHash(inputBytes);

			char[] origChars = new char[] { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
			string result = string.Empty;

			for (int i = 0; i < 32; i++)
			{
				// Each hash byte gives two characters, high nibble first, each nibble indexing the
				// 16-letter table, so 16 bytes give 32 letters.
				result += origChars[i % 2 == 0 ? hashBytes[i / 2] >> 4 : (hashBytes[i / 2]) & 0x0F];

				// A hyphen follows every fourth letter except the last, giving eight groups of
				// four, 39 characters in all.
				if (i % 4 == 3 && i != 31)
				{
					result += "-";
				}
			}
			return result;
		}

		internal static bool VerifyLicence(string product, string salt, string key)
		{
			string serial = string.Empty;
			string macResolve = string.Empty;

			try
			{
				string cmd = string.Empty;
				if (CrestronConsole.SendControlSystemCommand("ver", ref cmd))
				{
					// The serial is the text between the last '#' inside square brackets and the
					// closing ']'.
					Regex regex = new Regex(@".+?\[.+#(.+?)\]");
					Match m = regex.Match(cmd);
					if (m.Success)
					{
						serial = m.Groups[1].Value;
					}
				}
			}
			catch (Exception e)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", product, e.Message);
			}


			try
			{
				macResolve = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
				macResolve = macResolve.ToLower();
				// Separators are stripped and case lowered so any MAC notation yields the same
				// bare hex string.
				macResolve = macResolve.Replace(".", string.Empty);
				macResolve = macResolve.Replace("-", string.Empty);
				macResolve = macResolve.Replace(":", string.Empty);
			}
			catch (Exception e)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", product, e.Message);
			}

			if (string.IsNullOrEmpty(serial) && string.IsNullOrEmpty(macResolve))
			{
				ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", product, key);
				return false;
			}

			try
			{
				// Product and salt are trimmed and lowered; a serial that was not found leaves an
				// empty middle part.
				string testSerial = string.Format("{0}{1}{2}", product.ToLower().Trim(), serial.ToLower(), salt.ToLower().Trim());
				string serialHash = LicenceVerifier.ComputeLicenceKey(testSerial);
				string testMac = string.Format("{0}{1}{2}", product.ToLower().Trim(), macResolve.ToLower(), salt.ToLower().Trim());
				string macHash = LicenceVerifier.ComputeLicenceKey(testMac);

				// The key is upper-cased before comparing, so lower-case entry passes, but the
				// hyphens must be typed.
				if (serialHash == key.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor serial number", product);
					return true;
				}

				if (macHash == key.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", product);
					return true;
				}

				ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}", product, key, serial);
			}
			catch (Exception e)
			{
				ErrorLog.Error("{0}: Licence verification failed [{1}] for serial #{2}: {3}", product, key, serial, e.Message);
			}
			return false;
		}
	}
}
