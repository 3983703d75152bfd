using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.RAD.Common.Interfaces;
using Crestron.SimplSharp;
using Host;
using Xunit;

namespace Drivers.Tests
{
    public sealed class FutureAutomationTests : IDisposable
    {
        readonly Devices.FutureAutomation unit = new Devices.FutureAutomation(Devices.StandIn.FreePort());
        readonly List<string> heard = new List<string>();
        readonly Captured captured = new Captured();
        DriverHost host;

        public FutureAutomationTests()
        {
            unit.Printed += line => { lock (heard) heard.Add(line); };
            unit.Start();
        }

        public void Dispose()
        {
            if (host != null) host.Run("Disconnect");
            captured.Dispose();
            unit.Dispose();
        }

        void Start(params string[] attributes)
        {
            host = DriverHost.Start("FutureAutomation", "127.0.0.1", unit.Port, attributes);
        }

        List<object> Values(string name) { return captured.Values(host.Device, name); }

        /// <summary>Waits for the command the driver builds ahead of the licence gate and for the icon it then shows.</summary>
        void Built(string command, string icon)
        {
            // The message argument names the command or icon that failed to appear.
            Assert.True(Captured.Within(() => captured.Logged("FA Tx: '" + command + "'")), command);
            // Uses Equals(object, object), so a missing value (null) compares without throwing.
            Assert.True(Captured.Within(() => Equals(Values("faIconProperty").LastOrDefault(), icon)), icon);
        }

        bool Heard(string text)
        {
            lock (heard) return heard.Any(l => l.Contains(text));
        }

        [Fact]
        public void WithoutAValidKeyCommandsAreRefusedAndNothingIsSent()
        {
            Start("LicKey=WRONG-KEY");
            // Run returns the operation's result, whose message carries the refusal.
            var result = (IOperationResult)host.Run("DoCommand out");
            // A second wrong key changes nothing: the move after it is refused too.
            host.Run("LicKey=ANOTHER-WRONG-KEY");
            host.Run("DoMove Out");

            Assert.Equal("License has expired", result.Message);
            Assert.True(captured.Logged("Offline key not valid for UCMFACCD"));
            Assert.True(captured.Logged("Cannot send command - license has expired"));
            // The unit printed no exchange, so nothing reached it.
            Assert.False(Heard(" -> "));
        }

        [Fact]
        public void TheToggleAttributeSetsTheTogglePairOrClearsIt()
        {
            // The pair is lower-cased into commands: Left gives fa_left and RIGHT would give
            // fa_right.
            Start("toggle=Left,RIGHT");
            host.Run("SetDriverPropertyValue faStateProperty true");
            Assert.True(Captured.Within(() => captured.Logged("FA Tx: 'fa_left'")));

            // One part clears the pair: the next toggle builds nothing, where it would build fa_right.
            host.Run("toggle=out");
            host.Run("SetDriverPropertyValue faStateProperty true");
            // A 300 ms wait that is expected to run out without fa_right appearing.
            Assert.False(Captured.Within(() => captured.Logged("FA Tx: 'fa_right'"), 300));
        }

        [Fact]
        public void TheTileToggleBuildsOutThenIn()
        {
            Start("LicKey=x", "toggle=out,in");
            // True builds the first part, fa_out with icDrapesOpen; false builds the second, fa_in
            // with icDrapesClose.
            host.Run("SetDriverPropertyValue faStateProperty true");
            Built("fa_out", "icDrapesOpen");
            host.Run("SetDriverPropertyValue faStateProperty false");
            Built("fa_in", "icDrapesClose");

            Assert.False(Heard(" -> "));
        }

        [Fact]
        public void AMoveDuringAToggleWaitsForItSoTheTileShowsTheMove()
        {
            Start("LicKey=x", "toggle=out,in");
            // The processor takes half a second over the toggle's line, while the toggle holds the state.
            Action<string> slow = line => { if (line.Contains("FA Tx: 'fa_out'")) Thread.Sleep(500); };
            Processor.Output += slow;
            host.Run("SetDriverPropertyValue faStateProperty true");
            Assert.True(Captured.Within(() => captured.Logged("FA Tx: 'fa_out'")));
            host.Run("DoMove In");
            Processor.Output -= slow;

            // The leading icDrapesClose comes before either operation; the move's icDrapesClose
            // lands after the toggle's icDrapesOpen because the move waited.
            Assert.Equal(new object[] { "icDrapesClose", "icDrapesOpen", "icDrapesClose" }, Values("faIconProperty"));
        }

        [Fact]
        public void OperationsBuildTheirCommandsAndSetTheTileBehindTheGate()
        {
            Start("LicKey=x");
            // RecallMemory B builds fa_b, with the letter lower-cased, and each other line builds
            // its own fa_ command.
            foreach (string line in new[] { "RecallMemory B", "DoMove In", "DoMove Stop", "RecallHome", "RecallPreset" })
                host.Run(line);

            foreach (string command in new[] { "fa_b", "fa_in", "fa_stop", "fa_home", "fa_preset" })
                Assert.True(captured.Logged("FA Tx: '" + command + "'"), command);
            // One more icon than operations: the leading icDrapesClose comes before the first line
            // runs.
            Assert.Equal(new object[] { "icDrapesClose", "icDrapesOpen", "icDrapesClose", "icDrapesOpen", "icDrapesClose", "icDrapesOpen" },
                Values("faIconProperty"));
            Assert.False(Heard(" -> "));
        }

        [Fact]
        public void AckAndNakFromTheUnitShowOnTheTile()
        {
            Start("LicKey=x");
            // Waits for the unit to report its line open before pressing, so the reply reaches a
            // connected driver.
            Assert.True(Captured.Within(() => Heard("line open")));
            // The driver validates what it received once the tile text is set.
            unit.Press("out");
            Assert.True(Captured.Within(() => captured.Logged("FaValidateResponse: 'FA:ACK")));
            host.Run("RecallMemory A");
            unit.Press("up");
            Assert.True(Captured.Within(() => captured.Logged("FaValidateResponse: 'FA:NAK")));
            host.Run("RecallHome");

            // One state text per reply: ACK shows ^AckLabel and NAK shows ^NakLabel.
            Assert.Equal(new object[] { "^AckLabel", "^NakLabel" }, Values("faStateTextProperty"));
            Assert.Equal(new object[] { "icDrapesClose", "icDrapesOpen", "icDrapesClose" }, Values("faIconProperty"));
        }

        [Fact]
        public void ConnectAndDisconnectEnableTheTile()
        {
            Start();
            // Connect reports faStateProperty true and Connected true; Disconnect only adds
            // Connected false.
            host.Run("Disconnect");

            Assert.Equal(new object[] { true }, Values("faStateProperty"));
            Assert.Equal(new object[] { true, false }, Values("Connected"));
        }

        [Fact]
        public void WithoutTheUnitTheTileWaits()
        {
            // The unit is disposed before Start, so the driver cannot connect and the tile shows
            // ^WaitLabel with no state set.
            unit.Dispose();
            Start();

            Assert.Equal(new object[] { "^WaitLabel" }, Values("faStateTextProperty"));
            Assert.Empty(Values("faStateProperty"));
        }
    }
}
