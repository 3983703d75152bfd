/*
 * Builds a Zappiti video server driver. Initialize creates an HTTP-based transport for the given
 * address and port, copies the driver's logging and debug flags onto it, and stores it as
 * ConnectionTransport. It then creates the protocol over that transport with the driver Id. The
 * protocol has to be created after ConnectionTransport is assigned, because its constructor takes
 * that value.
 */
using Crestron.RAD.DeviceTypes.VideoServer;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.SimplSharpPro;
using Crestron.RAD.Common.Attributes.System;
using Crestron.RAD.Common.Transports.Usb;
using Crestron.Logos.SplusObjects;
using Crestron.SimplSharp.WebScripting;
using Crestron.Logos.SplusLibrary;
using Crestron.Logos.SplusObjects.DigitalInputs;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;


namespace Zenvatix.Oblavo.ZappitiTcp
{
	/// <summary>
	/// Basic implementation of the Zappiti Ethernet API.
	/// </summary>
	public class ZappitiTcp : ABasicVideoServer, ITcp, ISerial
	{
		string username = null;
		string password = null;

		public ZappitiTcp()
			: base()
		{
		}

		public string TempUsername
		{
			get
			{
				return username;
			}
			set
			{
				username = value;
			}
		}

		public string TempPassword
		{
			get
			{
				return password;
			}
			set
			{
				password = value;
			}
		}

		public void Initialize(IPAddress ipAddress, int port)
		{
			var transport = new ZappitiTcpTransport
			{
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger,
				EnableRxDebug = InternalEnableRxDebug,
				EnableTxDebug = InternalEnableTxDebug
			};
			transport.Initialise(ipAddress, port);
			ConnectionTransport = transport;

			Protocol = new ZappitiTcpProtocol(ConnectionTransport, Id)
			{
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger
			};
		}

		/// <summary>
		/// Returns the inherited Port property. The port passed to Initialize is stored only inside
		/// the transport, not here.
		/// </summary>
		int ITcp.Port { get { return Port; } }

	}   //class zappiti
}
