/*
 * Runs the Kodi driver against a Devices.Kodi instance expecting user kodi and password secret,
 * checking licence gating, credential overrides and 401 handling, connect and disconnect
 * reporting, play state and navigation keys. Start sets the credentials with OverrideUsername and
 * OverridePassword commands after the host starts, not as attributes. Printed request lines are
 * collected under a lock; Player, SelectedItem and Window expose the instance's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Xunit;
using Zenvatix.Oblavo.KodiTcp;

namespace Drivers.Tests
{
    public sealed class KodiTests : IDisposable
    {
        readonly Devices.Kodi kodi = new Devices.Kodi(Devices.StandIn.FreePort(), "kodi", "secret");
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public KodiTests()
        {
            kodi.Printed += line => { lock (requests) requests.Add(line); };
            kodi.Start();
        }

        public void Dispose()
        {
            captured.Dispose();
            kodi.Dispose();
        }

        DriverHost Start(params string[] attributes)
        {
            DriverHost host = DriverHost.Start("Kodi", "127.0.0.1", kodi.Port, attributes);
            host.Run("OverrideUsername kodi");
            host.Run("OverridePassword secret");
            return host;
        }

        [Fact]
        public void WithoutALicenceKeyNothingIsSent()
        {
            // With no LicKey, PlayPause sends nothing and the player stays stopped.
            Start().Run("PlayPause");

            Assert.Empty(requests);
            Assert.Equal("stopped", kodi.Player);
        }

        [Fact]
        public void WhenTheTrialEndsNothingIsSent()
        {
            // An empty key starts the trial, and calling TrialExpiredCallback directly ends it, so
            // the later PlayPause produces no request.
            DriverHost host = Start("LicKey=");
            ((KodiTcpProtocol)((KodiTcp)host.Device).Protocol).TrialExpiredCallback(null);

            host.Run("PlayPause");

            Assert.Empty(requests);
        }

        [Fact]
        public void RequestsCarryTheOverriddenCredentialsAndWrongOnesGet401()
        {
            DriverHost host = Start("LicKey=x");
            // The wrong password draws a 401, logged as unauthorized, and the player is unchanged;
            // restoring secret lets the next PlayPause through.
            host.Run("OverridePassword wrong");
            host.Run("PlayPause");

            Assert.True(captured.Logged("Kodi client is unauthorized"));
            Assert.Equal("stopped", kodi.Player);

            host.Run("OverridePassword secret");
            host.Run("PlayPause");
            Assert.Equal("playing", kodi.Player);
        }

        [Fact]
        public void ConnectAndDisconnectAreReported()
        {
            DriverHost host = Start("LicKey=x");
            object protocol = ((KodiTcp)host.Device).Protocol;
            host.Run("Disconnect");
            host.Run("Connect");

            // Connected is recorded true at start, then false and true for the two commands.
            Assert.Equal(new object[] { true, false, true }, captured.Values(protocol, "Connected"));
        }

        [Fact]
        public void PlayPauseAndStopDriveThePlayer()
        {
            DriverHost host = Start("LicKey=x");
            // The wrong key is refused and the trial lets the keys out.
            Assert.True(captured.Logged("Kodi: Licence verification failed [x]"));

            // PlayPause toggles between playing and paused, and Stop returns to stopped.
            host.Run("PlayPause");
            Assert.Equal("playing", kodi.Player);
            host.Run("PlayPause");
            Assert.Equal("paused", kodi.Player);
            host.Run("Stop");
            Assert.Equal("stopped", kodi.Player);
        }

        [Fact]
        public void NavigationKeysReachKodiAsInputCalls()
        {
            DriverHost host = Start("LicKey=x");

            // Right then Down lands on Videos, and Left then Up returns to Movies; Select opens
            // Movies and Home ends at home.
            host.Run("ArrowKey Right");
            host.Run("ArrowKey Down");
            Assert.Equal("Videos", kodi.SelectedItem);
            host.Run("ArrowKey Left");
            host.Run("ArrowKey Up");
            Assert.Equal("Movies", kodi.SelectedItem);
            host.Run("Select");
            Assert.Equal("Movies", kodi.Window);
            host.Run("Back");
            host.Run("Select");
            host.Run("Home");
            Assert.Equal("home", kodi.Window);

            // The method name is each request line's second space-separated word, such as
            // "Input.Right".
            string[] methods = requests.Select(r => r.Split(' ')[1]).ToArray();
            Assert.Equal(new[] { "Input.Right", "Input.Down", "Input.Left", "Input.Up", "Input.Select", "Input.Back", "Input.Select", "Input.Home" }, methods);
        }
    }
}
