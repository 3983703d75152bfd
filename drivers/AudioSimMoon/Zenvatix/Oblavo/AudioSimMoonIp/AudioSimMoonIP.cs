/*
 * Driver for a network-connected AV receiver. Initialize builds a TCP transport from the given
 * address and port, then gives that transport and the driver Id to an AudioSimMoonProtocol. It
 * copies the driver's logging and debug flags onto both, so the transport and the protocol log the
 * same way.
 */
using System;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.ExtensionMethods;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Crestron.RAD.Common.Helpers;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Logging;
using Crestron.RAD.Common.Enums;
using Crestron.SimplSharp.Cryptography;

namespace Zenvatix.Oblavo.AudioSimMoonIp
{
    public class AudioSimMoonIP : ABasicAVReceiver, ITcp, ISerial, IDisposable
    {
        public AudioSimMoonIP()
        {
        }

        public void Initialize(IPAddress ipAddress, int port)
        {
            // The transport has to exist first, because the protocol below is constructed around
            // it.
            ConnectionTransport = new TcpTransport(ipAddress, port)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableRxDebug = InternalEnableRxDebug,
                EnableTxDebug = InternalEnableTxDebug
            };

            Protocol = new Zenvatix.Oblavo.AudioSimMoonIp.AudioSimMoonProtocol(ConnectionTransport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        /// <summary>
        /// Explicit ITcp implementation that exposes the inherited Port value.
        /// </summary>
        int ITcp.Port
        {
            get
            {
                return Port;
            }
        }
    }
}
