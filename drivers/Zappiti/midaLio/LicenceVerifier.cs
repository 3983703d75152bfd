/*
 * Checks a licence key against the control system it runs on. VerifyLicence reads the processor
 * serial number from the 'ver' console output and the MAC address of adapter 0. It combines each
 * of these with the lowercased product name and salt, then hashes each combination with
 * ComputeLicenceKey. The key passes if, once uppercased, it equals either hash; it fails if
 * neither id can be read or if hashing throws.
 */
using System;
using System.Text;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using System.Text.RegularExpressions;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common;
using Crestron.SimplSharp;
using Crestron.SimplSharpPro;
using Crestron.SimplSharp.Cryptography;

namespace midaLio
{
	static class LicenceVerifier
	{
		/// <summary>
		/// Hashes the ASCII bytes of input with MD5 and spells the 16-byte digest as 32 letters
		/// from the table below, one letter per 4-bit nibble. The letters are grouped in fours with
		/// dashes between them, giving eight groups and 39 characters.
		/// </summary>
		internal static string ComputeLicenceKey(string input)
		{
			MD5 mD = MD5.Create();
			byte[] array = Encoding.ASCII.GetBytes(input);
			byte[] array2 = mD.ComputeHash(array);
			char[] array3 = new char[16] { 'A', 'C', 'E', 'G', 'J', 'L', 'N', 'P', 'R', 'T', 'V', 'X', 'B', 'D', 'F', 'H' };
			string text = string.Empty;
			for (int i = 0; i < 32; i++)
			{
				// For i = 0 and 1, byte 0 is used twice: the even index takes its high nibble
				// (byte >> 4) and the odd index its low nibble (byte & 0xF).
				text += ((i % 2 != 0) ? array3[array2[i / 2] & 0xF] : array3[array2[i / 2] >> 4]);
				if (i % 4 == 3 && i != 31)
					text += "-";
			}
			return text;
		}

		internal static bool VerifyLicence(string productName, string salt, string licenceKey, bool verbose)
		{
			string actualMacAddress = string.Empty;
			string actualProcessorSerialNumber = string.Empty;

			try
			{
				//get processor serial number
				string returnString = string.Empty;
				bool cmdSuccess = CrestronConsole.SendControlSystemCommand("ver", ref returnString);
				if (cmdSuccess)
				{
					// Group 1 captures the text after a '#' inside square brackets, which is taken
					// as the serial number.
					Regex sernumregex = new Regex(@".+?\[.+#(.+?)\]");
					Match sernummatch = sernumregex.Match(returnString);
					if (sernummatch.Success)
					{
						actualProcessorSerialNumber = sernummatch.Groups[1].Value;
					}
				}
			}
			catch (Exception e)
			{
				if (verbose)
				{
					ErrorLog.Warn("{0}: Unable to resolve processor serial number: {1}", productName, e.Message);
				}
			}

			try
			{
				actualMacAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
				// Lowercasing and removing dots, dashes and colons makes every notation hash the
				// same; for example, 00:11:22:AA:BB:CC becomes 001122aabbcc.
				actualMacAddress = actualMacAddress.ToLower();
				actualMacAddress = actualMacAddress.Replace(".", string.Empty);
				actualMacAddress = actualMacAddress.Replace("-", string.Empty);
				actualMacAddress = actualMacAddress.Replace(":", string.Empty);
			}
			catch (Exception e)
			{
				if (verbose)
				{
					ErrorLog.Warn("{0}: Unable to resolve processor MAC address: {1}", productName, e.Message);
				}
			}

			// One readable id is enough; the missing one stays empty and only yields a hash that
			// will not match.
			if (string.IsNullOrEmpty(actualProcessorSerialNumber) && string.IsNullOrEmpty(actualMacAddress))
			{
				if (verbose)
					ErrorLog.Error("{0}: Cannot verify licence [{1}] - unable to continue", productName, licenceKey);
				return false;
			}

			try
			{
				string sernumcombo = string.Format("{0}{1}{2}", productName.ToLower().Trim(), actualProcessorSerialNumber.ToLower(), salt.ToLower().Trim());
				string sernumhash = ComputeLicenceKey(sernumcombo);

				string maccombo = string.Format("{0}{1}{2}", productName.ToLower().Trim(), actualMacAddress.ToLower(), salt.ToLower().Trim());
				string machash = ComputeLicenceKey(maccombo);

				// Comparison uses the uppercased key because ComputeLicenceKey only emits
				// uppercase letters and dashes.
				if (sernumhash == licenceKey.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor serial number", productName);
					return true;
				}
				else if (machash == licenceKey.ToUpper())
				{
					ErrorLog.Notice("{0}: Licence verification successful against processor MAC address", productName);
					return true;
				}
				else
				{
					if (verbose)
						ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}'", productName, licenceKey, actualMacAddress);
				}
			}
			catch (Exception e)
			{
				if (verbose)
					ErrorLog.Error("{0}: Licence verification failed [{1}] for MAC '{2}': {3}", productName, licenceKey, actualMacAddress, e.Message);
			}
			return false;
		}
	}

}
