/*
 * Builds a TCP connection and a protocol for an audio/video switcher, and lets commands through
 * only while a licence flag is set. Initialize creates the transport and hands it to
 * Kramer3000TcpProtocol, copying the driver's logging settings into both. The protocol ends each
 * command with CR LF before passing it to the base sender. The "LicKey" user attribute sets the
 * flag through LicenceVerifier: a matching key enables sending for good, and a failing key enables
 * it and starts a one-hour timer whose callback clears it again.
 */
using Crestron.SimplSharp;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using midaLio;

namespace Zenvatix.Oblavo.Kramer3000Tcp
{
	public class Kramer3000Tcp : AAudioVideoSwitcher, ITcp
	{
		public Kramer3000Tcp()
		{
		}

		/// <summary>
		/// The transport is built first because the protocol constructor takes it, and the protocol
		/// gets the driver's Id.
		/// </summary>
		public void Initialize(IPAddress ipAddress, int port)
		{
			ConnectionTransport = new TcpTransport(ipAddress, port)
			{
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger,
				EnableRxDebug = InternalEnableRxDebug,
				EnableTxDebug = InternalEnableTxDebug
			};

			Protocol = new Kramer3000TcpProtocol(ConnectionTransport, Id)
			{
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger
			};
		}

		/// <summary>
		/// Explicit ITcp implementation that returns the Port already held by the base driver.
		/// </summary>
		int ITcp.Port
		{
			get
			{
				return (base.Port);
			}
		}
	}

	public class Kramer3000TcpProtocol : AAudioVideoSwitcherProtocol
	{
		public Kramer3000TcpProtocol(ISerialTransport transport, byte id)
			: base(transport, id)
		{
			//needed for this/these powerstate(s)
			base.PowerIsOn = true;
		}

		protected override ValidatedRxData ResponseValidator(string response, CommonCommandGroupType commandGroup)
		{
			return (base.ResponseValidator(response, commandGroup));
		}

		public override void DataHandler(string rx)
		{
			base.DataHandler(rx);
		}

		/// <summary>
		/// When LicenceValid is false the command is dropped and true is returned, so nothing
		/// reaches the transport.
		/// </summary>
		protected override bool PrepareStringThenSend(CommandSet commandSet)
		{
			if (this.LicenceValid)
			{
				this.currentCommandGroupType = commandSet.StandardCommand;
				// The terminator is added to the same CommandSet that the base class then sends.
				commandSet.Command += "\r\n";
				return (base.PrepareStringThenSend(commandSet));
			}
			return (true);
		}

		private CTimer trialTimer
		{
			get;
			set;
		}

		private StandardCommandsEnum currentCommandGroupType;
		/// <summary>
		/// Starts false, so every command is dropped until a "LicKey" attribute has been handled.
		/// </summary>
		private bool LicenceValid = false;

		/// <summary>
		/// CTimer callback, run once when the trial period ends; from then on PrepareStringThenSend
		/// drops commands.
		/// </summary>
		internal void OnTrialExpired(object _)
		{
			this.Log("Trial mode has expired.");
			this.LicenceValid = false;
			this.trialTimer = null;
		}
		
		public override void SetUserAttribute(string attributeId, string attributeValue)
		{
			switch (attributeId)
			{
				case "LicKey":
				{
					// Null becomes an empty string, so the verifier always receives a string.
					var v = string.IsNullOrEmpty(attributeValue)
					        	? string.Empty
					        	: attributeValue;

					this.Log("Validating licence key");

					this.LicenceValid = LicenceVerifier.VerifyLicence("Kramer3000", "LICENCE_SALT_PLACEHOLDER", v);
					if (!this.LicenceValid)
					{
						this.Log("Licence Check Failed - Falling back to trial mode");
						this.LicenceValid = true;
						// 1000 * 60 * 60 = 3,600,000 ms, so sending stays enabled for one hour.
						this.trialTimer = new CTimer(this.OnTrialExpired, (1000 * 60 * 60));
					}
					else
					{
						this.LicenceValid = true;
						// A trial timer left from an earlier failed key is stopped and disposed,
						// so it cannot later clear the flag.
						if (this.trialTimer != null)
						{
							this.trialTimer.Stop();
							if (!this.trialTimer.Disposed)
							{
								this.trialTimer.Dispose();
							}

							this.trialTimer = null;
						}
					}
					break;
				}
			}
		}
	}
}
