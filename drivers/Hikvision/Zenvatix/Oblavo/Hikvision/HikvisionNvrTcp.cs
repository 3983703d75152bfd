/*
 * Sets up a cable-box driver over TCP: Initialize builds a transport with the driver's logging and
 * debug flags, aims it at the given address, and shares that transport with the protocol.
 */
using Crestron.SimplSharp;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes;
using Crestron.RAD.DeviceTypes.CableBox;
using welraVio;

namespace Zenvatix.Oblavo.Hikvision
{
    public class HikvisionNvrTcp : ABasicCableBox, ITcp, ISerial {

		public HikvisionNvrTcp() {

		}

		public void Initialize(IPAddress ipAddress, int port) {
			var transport = new NvrTransport {
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger,
				EnableRxDebug = InternalEnableRxDebug,
				EnableTxDebug = InternalEnableTxDebug
			};
			transport.SetAddress(ipAddress, (ushort)port);
			ConnectionTransport = transport;

			Protocol = new HikvisionCableBoxProtocol(transport, Id) {
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger
			};
		}

		/// <summary>
		/// Satisfies ITcp explicitly by returning the base class's Port value.
		/// </summary>
		int ITcp.Port { get { return base.Port; } }
	} 
}
