using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Xunit;
using Zenvatix.Oblavo.ZappitiTcp;

namespace Drivers.Tests
{
    public sealed class ZappitiTests : IDisposable
    {
        readonly Devices.Zappiti zappiti = new Devices.Zappiti(Devices.StandIn.FreePort());
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public ZappitiTests()
        {
            zappiti.Printed += line => { lock (requests) requests.Add(line); };
            zappiti.Start();
        }

        public void Dispose()
        {
            captured.Dispose();
            zappiti.Dispose();
        }

        DriverHost Start(params string[] attributes)
        {
            return DriverHost.Start("Zappiti", "127.0.0.1", zappiti.Port, attributes);
        }

        [Fact]
        public void WithoutALicenceKeyNothingGoesOut()
        {
            // Started with no LicKey attribute at all.
            Start().Run("PlayPause");

            Assert.Empty(requests);
            Assert.Equal("stopped", zappiti.Player);
        }

        [Fact]
        public void WhenTheTrialEndsNothingGoesOut()
        {
            // An empty key starts the trial, and calling OnTrialExpired directly ends it at once.
            DriverHost host = Start("LicKey=");
            ((ZappitiTcpProtocol)((ZappitiTcp)host.Device).Protocol).OnTrialExpired(null);

            host.Run("PlayPause");

            Assert.Empty(requests);
        }

        [Fact]
        public void ConnectAndDisconnectAreReported()
        {
            DriverHost host = Start("LicKey=x");
            object protocol = ((ZappitiTcp)host.Device).Protocol;
            host.Run("Disconnect");
            host.Run("Connect");

            // Start connects, then Disconnect and Connect each report a change, giving true,
            // false, true.
            Assert.Equal(new object[] { true, false, true }, captured.Values(protocol, "Connected"));
        }

        [Fact]
        public void PlayPauseAndStopDriveThePlayer()
        {
            DriverHost host = Start("LicKey=ZAPPITI-WRONG-KEY");
            // The wrong key is checked and the trial lets the keys out.
            Assert.True(captured.Logged("Validating licence key: 'ZAPPITI-WRONG-KEY'"));

            // PlayPause toggles the player from stopped to playing, then to paused; Stop brings it
            // back to stopped.
            host.Run("PlayPause");
            Assert.Equal("playing", zappiti.Player);
            host.Run("PlayPause");
            Assert.Equal("paused", zappiti.Player);
            host.Run("Stop");
            Assert.Equal("stopped", zappiti.Player);
        }

        [Fact]
        public void NavigationKeysReachThePlayerAsRemoteCodes()
        {
            DriverHost host = Start("LicKey=x");

            // Right then Down moves the cursor to 3, and Left then Up bring it back to 0.
            host.Run("ArrowKey Right");
            host.Run("ArrowKey Down");
            Assert.Equal(3, zappiti.Cursor);
            host.Run("ArrowKey Left");
            host.Run("ArrowKey Up");
            Assert.Equal(0, zappiti.Cursor);
            host.Run("Select");
            Assert.Equal("Movies", zappiti.Screen);
            host.Run("Back");
            host.Run("Select");
            host.Run("Home");
            Assert.Equal("home", zappiti.Screen);

            // The second word of each printed request is the remote code that was sent.
            string[] codes = requests.Select(r => r.Split(' ')[1]).ToArray();
            Assert.Equal(new[] { "right", "down", "left", "up", "ok", "back", "ok", "home" }, codes);
        }

        [Fact]
        public void AnHttpErrorAnswerIsLoggedAndTheNextKeyStillWorks()
        {
            // Built with "home" as an extra argument; the log check below expects the home command
            // to be answered with code 400.
            using (var player = new Devices.Zappiti(Devices.StandIn.FreePort(), "home"))
            {
                player.Start();
                DriverHost host = DriverHost.Start("Zappiti", "127.0.0.1", player.Port, new[] { "LicKey=x" });

                host.Run("Home");
                // A key after the failed request still reaches the player.
                host.Run("PlayPause");

                Assert.True(captured.Logged("remoteCmd?command=home, Code = 400"));
                Assert.Equal("playing", player.Player);
            }
        }
    }
}
