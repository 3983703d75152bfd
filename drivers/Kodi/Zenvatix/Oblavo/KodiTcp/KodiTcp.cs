/*
 * Kodi video-server driver that stores overridden credentials and builds the HTTP transport and
 * the JSON-RPC protocol it talks through. Initialize passes the stored username and password into
 * a new transport, assigns it to ConnectionTransport, and then builds the protocol on that
 * transport. Later credential overrides update both the stored copy and the live transport, so
 * they take effect on the next request. The overrides cast ConnectionTransport to
 * KodiTcpTransport, so Initialize has to run before them.
 */
using Crestron.RAD.Common.Attributes.ProgrammingInterface;
using Crestron.RAD.Common.Interfaces;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;
using Crestron.RAD.DeviceTypes.VideoServer;
using Crestron.RAD.Common.Enums;

namespace Zenvatix.Oblavo.KodiTcp
{
    #region Source Code

    public class KodiTcp : ABasicVideoServer, ITcp
    {
        /// <summary>
        /// Last value given to OverrideUsername; Initialize hands it to the transport, and it is
        /// null if no override came first.
        /// </summary>
        private string __TempUsername;

        private string __TempPassword;

        #region Constructors

            public KodiTcp()
                : base()
            {

            }

#endregion

        #region Properties

        public string TempUsername
        {
            get { return this.__TempUsername; }
            set { this.__TempUsername = value; }
        }

        public string TempPassword
        {
            get { return this.__TempPassword; }
            set { this.__TempPassword = value; }
        }
        #endregion

        #region

        /// <summary>
        /// Overriding the soft key "OverrideUserneme"
        /// </summary>
        /// <param name="username"></param>
        public override void OverrideUsername(string username)
        {
            // Stored before the transport cast, which throws if Initialize has not yet set
            // ConnectionTransport to a KodiTcpTransport.
            this.TempUsername = username;
            ((KodiTcpTransport)ConnectionTransport).Username = username;
            base.OverrideUsername(username);
        }

        #endregion

        #region

        /// <summary>
        /// Overriding the soft key "OverridePassword"
        /// </summary>
        /// <param name="password"></param>
        public override void OverridePassword(string password)
        {
            // Same pattern as OverrideUsername: kept for Initialize and pushed into the live
            // transport.
            this.TempPassword = password;
            ((KodiTcpTransport)ConnectionTransport).Password = password;
            base.OverridePassword(password);
        }
        #endregion

        /// <summary>
        /// The order matters: the protocol constructor receives ConnectionTransport, so the
        /// transport must be assigned before the protocol is built.
        /// </summary>
        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new KodiTcpTransport
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableRxDebug = InternalEnableRxDebug,
                EnableTxDebug = InternalEnableTxDebug
            };
            // Kodi serves its JSON-RPC API at /jsonrpc.
            transport.Initialise(ipAddress, port, "jsonrpc", TempUsername, TempPassword);
            ConnectionTransport = transport;

            // The protocol is bound to the transport just assigned and to the driver's Id.
            Protocol = new KodiTcpProtocol(ConnectionTransport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger
            };
        }

        /// <summary>
        /// The explicit ITcp.Port returns the base Port; Initialize takes its port as an argument
        /// instead of reading this value.
        /// </summary>
        int ITcp.Port
        {
            get { return base.Port; }
        }
    } 
    #endregion
}
