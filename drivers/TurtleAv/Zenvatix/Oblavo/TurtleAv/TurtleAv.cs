/*
 * Connects the switcher driver to the device over TCP. Initialize first builds a TcpTransport for
 * the given address and port, then builds a TurtleAvProtocol on top of that transport, so every
 * command and reply passes through it. Both objects take their logging settings from the driver's
 * Internal values as they stand when Initialize runs.
 */
using Crestron.SimplSharp;                                          // For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;                          // For TCP/IP Server
using Crestron.RAD.Common.Interfaces;                               // RAD interfaces
using Crestron.RAD.Common.BasicDriver;                              // RAD BasicDriver 
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.Common.Attributes.Programming;
using Zenvatix.SimplSharp;
using Newtonsoft.Json;
using midaLio;

namespace Zenvatix.Oblavo.TurtleAv
{
    /// <summary>
    /// TurtleAv - Audio video switcher driver.
    /// </summary>
    public class TurtleAv : AAudioVideoSwitcher, ITcp, ISerial
    {
        public void Initialize(IPAddress ipAddress, int port)
        {
            ConnectionTransport = new TcpTransport(ipAddress, port)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableRxDebug = InternalEnableRxDebug,
                EnableTxDebug = InternalEnableTxDebug
            };

            // The protocol must come after the transport because its constructor takes that
            // transport. Building it also creates the licence manager that decides whether
            // commands are sent.
            Protocol = new TurtleAvProtocol(ConnectionTransport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

       /// <summary>
       /// Explicit ITcp implementation that returns the driver's own Port value.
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
