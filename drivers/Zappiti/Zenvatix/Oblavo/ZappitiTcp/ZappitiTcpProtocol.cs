/*
 * Puts a licence gate in front of the video server protocol. Commands go out only while
 * sendingEnabled is true, and it starts false until the LicKey user attribute is applied. A key
 * that verifies enables sending with no time limit and stops any running trial timer. A key that
 * fails, including an empty one, enables sending for a one-hour trial, and OnTrialExpired then
 * turns sending off again.
 */
using Crestron.RAD.DeviceTypes.VideoServer;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Interfaces.PowerDevice;
using Crestron.RAD.Common;
using Crestron.SimplSharp;

using midaLio;

namespace Zenvatix.Oblavo.ZappitiTcp
{
	public class ZappitiTcpProtocol : AVideoServerProtocol
	{
		bool sendingEnabled;
		CTimer trialTimer;

		public ZappitiTcpProtocol(ISerialTransport transport, byte id)
			: base(transport, id)
		{
		}

		/// <summary>
		/// Process the command and send it if possible
		/// </summary>
		/// <param name="commandSet">To be sent</param>
		protected override bool PrepareStringThenSend(CommandSet commandSet)
		{
			// When sending is disabled, the command is dropped but true is still returned, so
			// callers treat it as handled.
			if(sendingEnabled)
				return base.PrepareStringThenSend(commandSet);
			return true;
		}


		public override void SetUserAttribute(string attributeId, string attributeValue)
		{
			switch(attributeId)
			{
				case "LicKey":
					string lic_key;
					// Null is turned into an empty string so the log line and the verifier always
					// receive a string.
					if(string.IsNullOrEmpty(attributeValue))
						lic_key = ""; else lic_key = attributeValue;
					Log(string.Format("Validating licence key: '{0}'", lic_key));
					bool result = midaLio.LicenceVerifier.VerifyLicence("Zappiti", "WheresTheZapper", lic_key, false);
					if (!result)  // allow trial mode
					{
						Log("Licence Check Failed - Falling back to trial mode");
						sendingEnabled = true;
						// 3600000 ms is one hour; when the timer fires, OnTrialExpired clears
						// sendingEnabled and drops the timer reference.
						TrialTimer = new CTimer(OnTrialExpired, 3600000);
					}
					else
					{
						sendingEnabled = true;
						// Stopping and disposing here keeps an earlier trial timer from later
						// switching sending off under a valid licence.
						if (TrialTimer != null)
						{
							TrialTimer.Stop();
							if (!TrialTimer.Disposed)
								TrialTimer.Dispose();
							TrialTimer = null;
						}
					}
					break;
			}
		}

		CTimer TrialTimer
		{
			get
			{
				return trialTimer;
			}
			set
			{
				trialTimer = value;
			}
		}

		internal void OnTrialExpired(object state)
		{
			Log("Trial mode has expired.");
			sendingEnabled = false;
			TrialTimer = null;

		}
	}   //class ZappitiTcpProtocol
}
