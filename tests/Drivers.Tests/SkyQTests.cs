using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.CableBox;
using Host;
using Xunit;
using static Crestron.RAD.Common.Enums.StandardCommandsEnum;

namespace Drivers.Tests
{
    static class SkyQPorts
    {
        /// <summary>
        /// Both ports are picked once per process: Status goes to the shared box, Gone to the box
        /// that the offline test starts and then disposes.
        /// </summary>
        internal static readonly int Status = Devices.StandIn.FreePort(), Gone = Devices.StandIn.FreePort();

        /// <summary>
        /// Points the status port the code names (9006) at the stand-ins' API ports, before any test runs: 127.0.0.1 at
        /// the class's box, 127.0.0.2 at a box that goes away.
        /// </summary>
        [ModuleInitializer]
        internal static void PointPort9006()
        {
            Captured.PointHost("127.0.0.1:9006", Status);
            Captured.PointHost("127.0.0.2:9006", Gone);
        }
    }

    /// <summary>
    /// No key verifies here and the driver has no trial, so every job runs with LicKey set to a wrong key and stops
    /// at the licence gate; the packets past the gate are sent as PrepareStringThenSend would send them.
    /// </summary>
    public sealed class SkyQTests : IDisposable
    {
        /// <summary>
        /// Its Standby state and Printed event outlive each test instance, which is why the
        /// constructor resets one and Dispose unhooks the other.
        /// </summary>
        static readonly Devices.Sky Box = StartBox();
        /// <summary>
        /// Filled from the box's Printed event, which can fire on other threads, so every read and
        /// write takes the lock on this list.
        /// </summary>
        readonly List<string> lines = new List<string>();
        readonly List<ABaseDevice> devices = new List<ABaseDevice>();
        readonly Captured captured = new Captured();

        public SkyQTests()
        {
            // An earlier test may leave the shared box on, which would change the first power
            // state the driver reads over HTTP.
            Box.Standby = true;
            Box.Printed += OnPrinted;
        }

        public void Dispose()
        {
            foreach (ABaseDevice device in devices)
            {
                // Each host's link to the shared box is closed here so the next test starts from a
                // box with no connected driver.
                device.Disconnect();
                device.Dispose();
            }
            // Unhooked so that later test instances don't collect this test's lines.
            Box.Printed -= OnPrinted;
            captured.Dispose();
        }

        static Devices.Sky StartBox()
        {
            // The key port is a new free port and the status port is the one mapped for 127.0.0.1.
            var box = new Devices.Sky(Devices.StandIn.FreePort(), SkyQPorts.Status, true);
            box.Start();
            return box;
        }

        void OnPrinted(string line)
        {
            // Every printed line carries the prefix, so "skyq: GET ..." is stored as "GET ..." and
            // the filters below can match on its start.
            lock (lines) lines.Add(line.Substring("skyq: ".Length));
        }

        List<string> Lines(string start)
        {
            lock (lines) return lines.Where(l => l.StartsWith(start)).ToList();
        }

        /// <summary>The keys the box got.</summary>
        List<string> Keys()
        {
            // Everything but the handshake notice and the status requests counts as a received
            // key, for example "1 [..] -> entering 1".
            lock (lines) return lines.Where(l => l != "handshake done" && !l.StartsWith("GET")).ToList();
        }

        DriverHost Start(string ip = "127.0.0.1")
        {
            // The wrong key fails the licence check during start, so every command the host runs
            // afterwards meets the gate.
            DriverHost host = DriverHost.Start("SkyQ", ip, Box.Port, new[] { "LicKey=WRONG-KEY" });
            devices.Add((ABaseDevice)host.Device);
            return host;
        }

        static ABaseDriverProtocol Protocol(DriverHost host)
        {
            return ((ABaseDevice)host.Device).Protocol;
        }

        /// <summary>A method of the protocol that the processor can't reach (a timer's callback, or one behind the gate).</summary>
        static object Call(DriverHost host, string method, params object[] args)
        {
            // Only non-public instance methods of the protocol's runtime type are found; a name
            // that matches none gives null, and the call then throws, failing the test.
            return Protocol(host).GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Protocol(host), args);
        }

        /// <summary>What PrepareStringThenSend hands the transport past the gate: the packet of the data file's key code.</summary>
        static void Send(DriverHost host, params StandardCommandsEnum[] keys)
        {
            foreach (StandardCommandsEnum key in keys)
            {
                // The command string is the key code from the driver's data file, parsed as an
                // integer for the packet builder.
                string code = Protocol(host).BuildCommand(key, CommonCommandGroupType.Other, CommandPriority.Medium).Command;
                // Latin1 maps each byte to one char, so the packet bytes pass unchanged through
                // the string-based SendMethod.
                var packet = (byte[])Call(host, "PrepareInfraredCommand", int.Parse(code));
                ((ABaseDevice)host.Device).ConnectionTransport.SendMethod(Encoding.Latin1.GetString(packet), new object[0]);
            }
        }

        [Fact]
        public void WithoutAValidKeyKeysAreDroppedAndPollingIsRefused()
        {
            DriverHost host = Start();
            // The invalid key is logged while the host starts, before any command runs.
            Assert.True(captured.Logged("QUARINEX - ApplyOfflineKey: Invalid offline key entered for MAC Address"));

            host.Run("Guide");
            // Poll is a timer callback, invoked directly to show that polling is refused as well.
            Call(host, "Poll");
            ((ACableBoxProtocol)Protocol(host)).PowerPoll();

            Assert.True(captured.Logged("Trial period has expired!"));
            // Neither a key nor a status request reached the box.
            Assert.Empty(Keys());
            Assert.Empty(Lines("GET"));
        }

        [Fact]
        public void AStoredKeyIsCheckedAgainAtTheNextStartAndClearedWhenItFails()
        {
            var first = (ABaseDevice)Start().Device;
            // Stores the wrong key as if it had been accepted, so the next start without a LicKey
            // attribute finds a stored key to check.
            midaLio.LicenceEngine.Instance().StoreLicence("WRONG-KEY");
            Assert.Equal("WRONG-KEY", midaLio.LicenceEngine.Instance().GetStoredLicence());
            first.Dispose();

            // With no attributes the stored key is the only one the driver can check.
            DriverHost host = DriverHost.Start("SkyQ", "127.0.0.1", Box.Port, new string[0]);
            devices.Add((ABaseDevice)host.Device);
            // The failed check cleared the stored key.
            Assert.Null(midaLio.LicenceEngine.Instance().GetStoredLicence());
            host.Run("Guide");
            Assert.True(captured.Logged("Trial period has expired!"));
        }

        [Fact]
        public void ConnectCompletesTheHandshake()
        {
            Start();

            // The box prints the handshake line from its own thread, so Within waits until it
            // appears.
            Assert.True(Captured.Within(() => Lines("handshake done").Count == 1));
            Assert.True(captured.Logged("Sky has connected"));
            Assert.False(captured.Logged("Handshake FAILED"));
        }

        [Fact]
        public void PowerOnAndOffReportTheStateTheBoxGivesOverHttp()
        {
            DriverHost host = Start();
            // Standby is set before each command because the reported power comes from the box's
            // HTTP status answer, not from a key.
            Box.Standby = false;
            host.Run("PowerOn");
            Box.Standby = true;
            host.Run("PowerOff");

            // Connected is raised once, at start, while Power follows the two status answers.
            Assert.Equal(new object[] { true }, captured.Values(Protocol(host), "Connected"));
            Assert.Equal(new[] { "True", "False" }, captured.Values(Protocol(host), "Power").Select(p => p.ToString()));
            Assert.Equal(new[] { "GET /as/system/information -> on", "GET /as/system/information -> standby" }, Lines("GET"));
            // The power key itself stops at the gate; the state changed with the box's own remote.
            Assert.Empty(Keys());
        }

        [Fact]
        public void SetChannelStopsAtTheGateAndItsDigitsWouldTuneTheBox()
        {
            DriverHost host = Start();
            host.Run("SetChannel 106");
            Assert.Empty(Keys());

            // Sent past the gate, the digits 1, 0, 6 build channel 106 on the box.
            Send(host, _1, _0, _6);
            // Keys arrive asynchronously, so all three are awaited before the ordered comparison.
            Assert.True(Captured.Within(() => Keys().Count == 3));
            Assert.Equal(new[] { "1 [04-01-00-00-00-00-E3-01] -> entering 1", "0 [04-01-00-00-00-00-E3-00] -> entering 10",
                "6 [04-01-00-00-00-00-E3-06] -> channel 106" }, Keys());
        }

        [Fact]
        public void RemoteKeysStopAtTheGateAndTheirPacketsWouldReachTheBox()
        {
            DriverHost host = Start();
            foreach (string line in new[] { "PressArrowKey Up", "Select", "Guide", "PlayPause", "ChannelUp" }) host.Run(line);
            Assert.True(captured.Logged("Trial period has expired!"));
            Assert.Empty(Keys());

            // The packets past the gate cover more keys than the commands above; the last one
            // turns the box on.
            Send(host, ArrowUp, ArrowRight, Select, Guide, PlayPause, ChannelDown, PowerOn);
            Assert.True(Captured.Within(() => Keys().Count == 7));
            Assert.Equal(new[] { "up [04-01-00-00-00-00-E1-00]", "right [04-01-00-00-00-00-E1-03]", "select [04-01-00-00-00-00-E0-01]",
                "guide [04-01-00-00-00-00-E0-0B]", "play/pause [04-01-00-00-00-00-E4-00]", "channel down [04-01-00-00-00-00-E0-07]",
                "power [04-01-00-00-00-00-E0-00] -> on" }, Keys());
        }

        [Fact]
        public void AfterPowerOnAutoExitAndTheStartupChannelStopAtTheGate()
        {
            DriverHost host = Start();
            // The callback of the timer that power on starts; with neither attribute set it sends nothing.
            Call(host, "DelayedSend", new object[] { null });
            // With neither attribute set nothing is sent, so the gate is never reached and nothing
            // is logged.
            Assert.False(captured.Logged("Trial period has expired!"));

            host.Run("AutoExit=true");
            host.Run("StartupChannel=106");
            // With both attributes set, the callback now tries to send and meets the gate.
            Call(host, "DelayedSend", new object[] { null });
            Assert.True(captured.Logged("Trial period has expired!"));
            Assert.Empty(Keys());

            // The back key that auto exit would use, sent past the gate.
            Send(host, BtnPvrTvBack);
            Assert.True(Captured.Within(() => Keys().Count == 1));
            Assert.Equal("back up [04-01-00-00-00-00-E0-02]", Keys()[0]);
        }

        [Fact]
        public void ABoxWhoseStatusApiGoesAwayIsReportedOffline()
        {
            // Its status port is the one mapped for 127.0.0.2.
            var gone = new Devices.Sky(Devices.StandIn.FreePort(), SkyQPorts.Gone, false);
            gone.Start();
            DriverHost host = Start("127.0.0.2");
            host.Run("PowerOn");
            // Disposing the box stops its status API, so the status request for power off fails.
            gone.Dispose();
            host.Run("PowerOff");

            // Connected drops to false after the failed request, and the unreachable address and
            // port are logged.
            Assert.Equal(new object[] { true, false }, captured.Values(Protocol(host), "Connected"));
            Assert.Equal(new[] { "True", "False" }, captured.Values(Protocol(host), "Power").Select(p => p.ToString()));
            Assert.True(captured.Logged("Device is unreachable at '127.0.0.2' on port '9006'"));
        }
    }
}
