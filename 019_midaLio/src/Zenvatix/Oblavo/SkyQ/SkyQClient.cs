using System;
using Crestron.SimplSharp;									// For Basic SIMPL# Classes
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.CableBox;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Newtonsoft.Json;
using Zenvatix.Oblavo.SkyQ.Http;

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
