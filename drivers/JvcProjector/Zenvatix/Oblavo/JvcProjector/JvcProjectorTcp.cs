/*
 * Exposes a JVC projector as a RAD video display reached over TCP. The constructor registers a
 * licence key and two password settings. Initialize builds the transport, configures it with the
 * address and port, and builds the protocol on that same transport. It copies the driver's logging
 * flags to both.
 */
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.Display;
using Crestron.SimplSharp;
using midaLio;

namespace Zenvatix.Oblavo.JvcProjector
{
    /// <summary>
    /// JVC D-ILA projector over TCP: the processor creates it, initialises it with the projector's address, sets the
    /// attributes and connects.
    /// </summary>
    public class JvcProjectorTcp : ABasicVideoDisplay, ITcp
    {
        public JvcProjectorTcp()
        {
            // The licence key doesn't gate the connection (None), unlike the two password settings
            // below.
            AddUserAttribute(UserAttributeType.Custom, "LicKey", "Licence Key", "The offline licence key for this processor.", true, UserAttributeRequiredForConnectionType.None, UserAttributeDataType.String, "");
            // The handshake reads both, so they are needed before connecting.
            AddUserAttribute(UserAttributeType.Custom, "NetPass", "Network Password", "The projector's network password, if it has one.", true, UserAttributeRequiredForConnectionType.Before, UserAttributeDataType.String, "");
            // A boolean attribute whose default is given as the string "false".
            AddUserAttribute(UserAttributeType.Custom, "PassEncrypt", "Hashed Password", "Send the network password hashed.", true, UserAttributeRequiredForConnectionType.Before, UserAttributeDataType.Boolean, "false");
        }

        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new JvcProjectorTransport
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableRxDebug = InternalEnableRxDebug,
                EnableTxDebug = InternalEnableTxDebug
            };
            // The port is cast to ushort, so values above 65535 wrap; 70000 becomes 4464.
            transport.Configure(ipAddress, (ushort)port);
            ConnectionTransport = transport;

            // Built after Configure, sharing the same transport instance and this device's Id.
            Protocol = new ProjectorDriver(transport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        /// <summary>
        /// Explicit implementation, so code holding the driver as ITcp reads the display's own
        /// Port.
        /// </summary>
        int ITcp.Port
        {
            get { return Port; }
        }
    }
}
