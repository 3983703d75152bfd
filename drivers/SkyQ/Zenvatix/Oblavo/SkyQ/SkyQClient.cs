using System;
using Crestron.SimplSharp;									// For Basic SIMPL# Classes
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.CableBox;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Newtonsoft.Json;
using Zenvatix.Oblavo.SkyQ.Http;
using midaLio;

namespace Zenvatix.Oblavo.SkyQ
{
    /// <summary>
    /// Class that extends ABasicCableBox to provide specific functionality for the SkyQClient (a Sky Q box)
    /// </summary>
    public class SkyQClient : ABasicCableBox, ITcp, ISerial, IDisposable
    {
        #region Constructor

        public SkyQClient()
        {
        }

        #endregion // Constructor

        #region Initialize

        /// <summary>
        /// Creates the key-press transport for the box's address and port, and the protocol, which polls the box's
        /// status over HTTP at the same address.
        /// </summary>
        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new SkyQTcpTransport
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableRxDebug = InternalEnableRxDebug,
                EnableTxDebug = InternalEnableTxDebug
            };
            transport.SetEndpoint(ipAddress.ToString(), port);
            ConnectionTransport = transport;

            Protocol = new SkyQProtocol(transport, Id, ipAddress.ToString())
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        #endregion // Initialize

        #region Properties

        /// <summary>
        /// Explicit implementation exposes the inherited Port to callers that reach this object
        /// through ITcp.
        /// </summary>
        int ITcp.Port
        {
            get { return Port; }
        }

        #endregion // Properties
    }
}
