/*
 * Checks a licence key against the processor it runs on. VerifyLicence reads the serial number
 * from the "ver" console command and the MAC address of adapter 0. For each of these it hashes
 * device name, identifier and salt with ComputeLicenceKey, and it compares the result with the
 * upper-cased key. Either match passes, serial first; it fails when neither identifier can be read
 * or an exception is thrown.
 */
using System;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using System.Text.RegularExpressions;

namespace midaLio
{
	internal static class LicenceVerifier
	{
		internal static string ComputeLicenceKey(string devFw)
		{
			var MD5Hash = MD5.Create();

			var bytes = Encoding.ASCII.GetBytes(devFw);
			var crypto = MD5Hash.ComputeHash(bytes);

			char[] hex = {'A','C','E','G','J','L','N','P','R','T','V','X','B','D','F','H'};
			var hash = string.Empty;

			for (var i = 0; i < 32; i++)
			{
				// Even i uses the high nibble of byte i/2 and odd i the low nibble, so i=0 and i=1
				// both read byte 0; each nibble (0-15) indexes hex.
				hash += hex[((i % 2) == 0) ? (crypto[i / 2] >> 4) : (crypto[i / 2] & 0x0f)];
				// A dash follows every fourth character except the last, giving 8 groups of 4 and
				// 39 characters.
				if (((i % 4) == 3) && (i != 31))
				{
					hash += "-";
				}
			}

			return (hash);
		}

		internal static bool VerifyLicence(string devFw, string magicByte, string hash)
		{
			var serial = string.Empty;
			var mac = string.Empty;

			//serial
			try
			{
				var response = string.Empty;
				if (CrestronConsole.SendControlSystemCommand("ver", ref response))
				{
					// Captures the text after the last '#' inside the brackets of the response, up
					// to the first ']' after it.
					var regex = new Regex(@".+?\[.+#(.+?)\]");
					System.Text.RegularExpressions.Match m;

					if ((m = regex.Match(response)).Success)
					{
						serial = m.Groups[1].Value;
					}
				}
			}
			catch (Exception e)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", devFw, e.Message);
			}

			//mac
			try
			{
				mac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
				// Lower-casing and removing '.', '-' and ':' give the same string whatever
				// delimiter format the address comes back in.
				mac = mac.ToLower();
				mac = mac.Replace(".", string.Empty);	//find the delimiters on crons & crestron ethernet classes
				mac = mac.Replace("-", string.Empty);
				mac = mac.Replace(":", string.Empty);
			}
			catch (Exception e)
			{
				ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", devFw, e.Message);
			}

			//check
			if (string.IsNullOrEmpty(serial) && string.IsNullOrEmpty(mac))
			{
				ErrorLog.Error("{0}: Cannot verify licence - unable to continue", devFw);
				return false;
			}
			else
			{
				try
				{
					// Inputs are lower-cased and trimmed so case and spacing don't change the
					// hash; the key is upper-cased because ComputeLicenceKey emits only upper-case
					// letters and dashes.
					var sString = string.Format("{0}{1}{2}", devFw.ToLower().Trim(), serial.ToLower(), magicByte.ToLower().Trim());
					var h1 = ComputeLicenceKey(sString);

					var mString = string.Format("{0}{1}{2}", devFw.ToLower().Trim(), mac.ToLower(), magicByte.ToLower().Trim());
					var h2 = ComputeLicenceKey(mString);

					if (h1 == hash.ToUpper())
					{
						ErrorLog.Notice("{0}: Licence verification successful against processor serial number", devFw);
						return true;
					}
					else if (h2 == hash.ToUpper())
					{
						ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", devFw);
						return true;
					}
					else
					{
						ErrorLog.Error("{0}: Licence verification failed for serial #{1}", devFw, serial);
					}
				}
				catch (Exception e)
				{
					ErrorLog.Error("{0}: Licence verification failed for serial #{1}: {2}", devFw, serial, e.Message);
				}

				return (false);
			}
		}
	}
}
