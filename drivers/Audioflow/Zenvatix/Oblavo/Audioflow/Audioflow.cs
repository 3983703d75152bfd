/*
 * Switcher driver that, once Initialize is called with an address and port, builds an HTTP-based
 * transport, copies the driver's logging flags onto it, and hands it to the protocol object that
 * turns routing calls into requests. Initialize must run before any routing, because
 * ConnectionTransport and Protocol are set only there.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;
using System.Net.Http;

using Crestron.RAD.Common.Enums;
using Crestron.RAD.ProgramLibrary.DeviceSupport;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.Matrix;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.ProgramLibrary.AttributeHelpers;
using Crestron.RAD.Common.Logging;

namespace Zenvatix.Oblavo.Audioflow
{
    public class Audioflow : AAudioVideoSwitcher, ITcp, ISerial
    {
        public Audioflow()
        {
        }

        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new AudioflowTransport
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableRxDebug = InternalEnableRxDebug,
                EnableTxDebug = InternalEnableTxDebug
            };
            transport.Initialise(ipAddress, (ushort)port);
            ConnectionTransport = transport;

            // The protocol gets the transport after Initialise has stored its address and port,
            // because every request URL is built from those two values.
            Protocol = new AudioflowProtocol(ConnectionTransport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        /// <summary>
        /// Returns the base class Port property, which is separate from the port passed into
        /// Initialize and stored in the transport.
        /// </summary>
        int ITcp.Port
        {
            get { return this.Port; }
        }
    }
}
