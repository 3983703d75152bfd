/*
 * Driver class that ties a gateway device to a CaldeDorTransport and a CaldeDorGateway protocol.
 * Initialize must run before Connect or Disconnect. Both cast Protocol to CaldeDorGateway and push
 * the new connection state into it after the base call, so they fail on a null Protocol.
 */
using System;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.RAD.DeviceTypes.Gateway;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.BasicDriver;
using midaLio;

namespace Zenvatix.Oblavo.CaldeDor {
	public class BridaTo : AGateway, ITcp, ISerial, IDisposable {

		public BridaTo()
			: base() {
			// Registers a string licence key that must be entered before a connection is made.
			this.AddUserAttribute(UserAttributeType.Custom, "LicKey", "Licence Key", "Enter the licence key associated with this processor's serial number.", true, UserAttributeRequiredForConnectionType.Before, UserAttributeDataType.String, "1234-ABCD...");
		}

		public void Initialize(IPAddress ipAddress, Int32 port) {

			base.ConnectionTransport = new CaldeDorTransport {
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger,
				EnableRxDebug = this.InternalEnableRxDebug,
				EnableTxDebug = this.InternalEnableTxDebug,
			};

			// Built after the transport because it takes ConnectionTransport. Configure then links
			// the transport back to this protocol, along with the address, port and base path.
			base.Protocol = new CaldeDorGateway(this, this.ConnectionTransport, this.Id) {
				EnableLogging = InternalEnableLogging,
				CustomLogger = InternalCustomLogger
			};

			((CaldeDorTransport)this.ConnectionTransport).Configure(this.Protocol as CaldeDorGateway, ipAddress, port, "/sgbms/v1");
		}

		public override void Connect() {
			base.Connect();
			Connected = true;
			((CaldeDorGateway)this.Protocol).SetConnectionState(true);
		}

		public override void Disconnect() {
			base.Disconnect();
			Connected = false;
			((CaldeDorGateway)this.Protocol).SetConnectionState(false);
		}

		Int32 ITcp.Port {
			get { return this.Port; }
		}

	}

}
