namespace Zenvatix.Oblavo.AuroraRxSwitcher
{
    using System;
    using Crestron.RAD.Common;
    using Crestron.RAD.Common.Interfaces;
    using Crestron.RAD.Common.Transports;
    using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
    using Zenvatix.SimplSharp.Logging;
    using midaLio;

    /// <summary>
    /// Class that create the device instance and implement all the interfaces for this rad device type
    /// </summary>
    public partial class AuroraAvOverIp : AAudioVideoSwitcher, ITcp, ISerial, IDisposable
    {
        /// <summary>
        /// AuroraAvOverIp constructor.
        /// </summary>
        public AuroraAvOverIp()
        {
            // The driver builds its own transport, which derives each receiver's address from a
            // base address, so the generic RAD transports are turned off further down.
            ConnectionTransport = new AuroraTransport();

            // Set the original ID of the standard commands supported by the device
            if (StandardCommands == null)
                StandardCommands = new StandardCommandsSupported();

            // Power is reported as unsupported, but the power flags set below still let the base
            // class enable and disable the driver as power changes.
            StandardCommands.SupportsPower = false;

            // Set Driver's Setup values
            DriverSetupValues = new DriverSetup {
                ConsoleAccess = false,
                DebugEnabled = false,
                DriverAuthor = "Aurora AV",
                DriverName = "Aurora AV over IP",
                DriverVersion = "2.0008",
                DriverDevice = "Aurora AV over IP",
                DriverNickname = "Aurora AV over IP",
                DriverRevision = base.Revision.ToString(),
                SmartObjectUse = true,
                RequiresUIXml = false,
                ClientSetCommsSettings = false
            };

            // This must stay false so the framework keeps the custom transport assigned above.
            DeviceUseGenericTransports = false;
            SupportedNumberOfScreens = 0;
            NumberOfFrontPanelSwitchButtons = 0;   

            PowerEnable = true;
            PowerOffTriggersDisable = true;
            PowerOnTriggersEnable = true;         
        }

        /// <summary>
        /// Starts the driver at the base address: the receiver of output M is at base address + (M - 1).
        /// </summary>
        public void Initialize(Crestron.SimplSharp.IPAddress ipAddress, int port)
        {
            var transport = (AuroraTransport)ConnectionTransport;
            transport.EnableLogging = InternalEnableLogging;
            transport.CustomLogger = InternalCustomLogger;
            transport.Initialize(ipAddress, port);

            Protocol = new AuroraProtocol(transport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        /// <summary>
        /// Explicit ITcp implementation that only exposes the base class port.
        /// </summary>
        int Crestron.RAD.Common.Interfaces.ITcp.Port
        {
            get
            {
                return base.Port;
            }
        }
    }
}
