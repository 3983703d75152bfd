/*
 * Builds the switcher driver's connection in Initialize: it creates and configures a Just Add
 * Power transport for the given address and port, then wraps it in a switcher protocol, and both
 * share the driver's logging settings.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Cryptography;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using System.Text;
using System.Text.RegularExpressions;

namespace Zenvatix.Oblavo.JustAddPower
{
    public class JustAddPowerMulticast : AAudioVideoSwitcher, ITcp, ISerial
    {
        public JustAddPowerMulticast()
        {
        }

        public void Initialize(IPAddress ipAddress, int port)
        {
            // The transport takes the driver's logging flag and logger as they stand when
            // Initialize runs.
            var transport = new midaLio.JustAddPowerTransport()
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
            // The transport is configured before it becomes the connection transport and before
            // the protocol is built on it.
            transport.Configure(ipAddress, port);
            ConnectionTransport = transport;

            // setting the protocol hands it the driver data (RootObject)
            Protocol = new midaLio.JustAddPowerSwitcherProtocol(transport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        /// <summary>
        /// Explicit ITcp implementation that reports the base class Port read-only.
        /// </summary>
        int ITcp.Port
        {
            get { return base.Port; }
        }
    }
}
