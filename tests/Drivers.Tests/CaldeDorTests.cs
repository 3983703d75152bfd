using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Host;
using midaLio;
using Xunit;
using Zenvatix.Oblavo.CaldeDor;

namespace Drivers.Tests
{
    public sealed class CaldeDorTests : IDisposable
    {
        /// <summary>
        /// The log line checked whenever the licence stops a poll or a command.
        /// </summary>
        const string Expired = "CaldeDor: Cannot process command as the licence has expired";
        readonly Devices.CaldeDor gateway = new Devices.CaldeDor(Devices.StandIn.FreePort());
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();
        DriverHost host;

        public CaldeDorTests()
        {
            gateway.Printed += line => { lock (requests) requests.Add(line); };
            gateway.Start();
        }

        public void Dispose()
        {
            if (host != null) host.Run("Disconnect");
            captured.Dispose();
            gateway.Dispose();
        }

        /// <summary>
        /// Reaches the protocol through the bridge device; valid only once Start has set host.
        /// </summary>
        CaldeDorGateway Protocol { get { return (CaldeDorGateway)((BridaTo)host.Device).Protocol; } }

        DriverHost Start(params string[] attributes)
        {
            // Stores the host so Protocol, Command and Dispose can reach it.
            return host = DriverHost.Start("CaldeDor", "127.0.0.1", gateway.Port, attributes);
        }

        bool Paired(string id)
        {
            // PairedDevice values begin with the id and a space, as in "SGShade-001 Shade: Bay
            // window@Living room ...", so the space stops one id matching as the prefix of a
            // longer one.
            return captured.Values(Protocol, "PairedDevice").Any(v => ((string)v).StartsWith(id + " "));
        }

        bool Removed(string id) { return captured.Values(Protocol, "RemovedDevice").Contains(id); }

        /// <summary>Starts in trial; once the hub is paired, its refresh discovers the shades and groups at once.</summary>
        void Discovered()
        {
            Start("LicKey=x");
            Assert.True(Captured.Within(() => Paired("SGHub-SG0001")));
            host.Run("@SGHub-SG0001 DoCommand refresh");
            // Three shades and two groups are expected from the refresh.
            Assert.True(Captured.Within(() => new[] { "SGShade-001", "SGShade-002", "SGShade-003", "SGGroup-001", "SGGroup-002" }.All(Paired)));
        }

        string[] Lines(string text)
        {
            lock (requests) return requests.Where(r => r.Contains(text)).ToArray();
        }

        /// <summary>Runs a line and waits until the command it sends reaches the gateway.</summary>
        void Command(string line)
        {
            // Counts command requests before the run, so an earlier command cannot satisfy the
            // wait for a new one.
            int sent = Lines("/command ").Length;
            host.Run(line);
            Assert.True(Captured.Within(() => Lines("/command ").Length > sent));
        }

        object Last(string device, string property)
        {
            // The newest value a paired device reported under the property, or null if none.
            return captured.Values(Processor.Devices[device], property).LastOrDefault();
        }

        [Fact]
        public void WithoutALicenceKeyNothingIsPolled()
        {
            // With no key, the driver logs Expired and the gateway sees no request at all.
            Start();

            Assert.True(Captured.Within(() => captured.Logged(Expired)));
            Assert.Empty(requests);
        }

        [Fact]
        public void AnEmptyKeyGivesTheTrialUntilItEnds()
        {
            Start("LicKey=");
            Assert.True(Captured.Within(() => Lines("GET /sgbms/v1/gateway").Length > 0));
            // The empty key fails verification, shown as [], and the trial lets the gateway poll
            // go out.
            Assert.True(captured.Logged("CaldeDor: Licence verification failed []"));

            // A fresh Captured only sees lines logged from now on, so this waits for an Expired
            // line after the trial ends.
            using (var ended = new Captured())
            {
                Protocol.OnTrialExpired(null);
                Assert.True(Captured.Within(() => ended.Logged(Expired)));
            }
            // Counted after expiry; a later Expired line then shows that a poll came round without
            // adding any request.
            int sent = requests.Count;
            using (var later = new Captured())
                Assert.True(Captured.Within(() => later.Logged(Expired)));
            Assert.Equal(sent, requests.Count);
        }

        [Fact]
        public void DiscoveryPairsTheHubTheShadesWithTheirPresetsAndTheGroups()
        {
            Start("LicKey=x");

            // Discovery can take longer than the default five seconds, so the wait is stretched to
            // 12000 ms.
            Assert.True(Captured.Within(() => new[] { "SGHub-SG0001", "SGShade-003", "SGGroup-002" }.All(Paired), 12000));
            Assert.Contains(captured.Values(Protocol, "PairedDevice"), v => (string)v == "SGShade-001 Shade: Bay window@Living room [Roller 40] (Shade Control)");
            // Shade 1 has presets 2 at 25 and 4 at 80; the shade test below relies on preset 4
            // moving it to 80.
            Assert.Equal("[PresetLabelProperty=^formatShadePreset|25, PresetIndexProperty=2; PresetLabelProperty=^formatShadePreset|80, PresetIndexProperty=4]",
                Last("SGShade-001", "PresetListProperty"));
        }

        [Fact]
        public void HubRefreshDiscoversAgainAndDropsAShadeTurnedInvisible()
        {
            Discovered();
            gateway.SetVisible(3, false);

            host.Run("@SGHub-SG0001 DoCommand refresh");

            Assert.True(Captured.Within(() => Removed("SGShade-003"), 1500));
            Assert.False(Processor.Devices.ContainsKey("SGShade-003"));
            Assert.True(Processor.Devices.ContainsKey("SGShade-002"));
        }

        [Fact]
        public void ShadeCommandsMoveItAndItsStatusPositionAndIconFollow()
        {
            Discovered();

            // Command waits for each request to arrive, so the actions list below comes out in
            // this order.
            Command("@SGShade-001 SetDriverPropertyValue PositionProperty 30");
            Command("@SGShade-001 DoCommand preset 4");
            Assert.True(Captured.Within(() => gateway.Position(1) == 80));
            Command("@SGShade-001 DoCommand open");
            Assert.True(Captured.Within(() => (string)Last("SGShade-001", "StatusProperty") == "^labelShadeOpen"));
            Assert.Equal("icShadesOpen", Last("SGShade-001", "IconProperty"));
            // Open reports status open, the open icon and position 100.
            Assert.Equal((ushort)100, Last("SGShade-001", "PositionProperty"));
            Command("@SGShade-001 DoCommand toggle");
            Command("@SGShade-001 DoCommand stop");
            Command("@SGShade-001 SetClosed");

            // For each device 1 command, keeps the JSON after "command=" up to the first space.
            string[] actions = Lines("POST /sgbms/v1/device/1/command").Select(r => r.Split(new[] { "command=" }, StringSplitOptions.None)[1].Split(' ')[0]).ToArray();
            // Toggle after open sends close, and SetClosed sends close as well, giving six
            // actions.
            Assert.Equal(new[] { "{\"action\":\"move\",\"position\":30.0}", "{\"action\":\"move\",\"preset\":4}", "{\"action\":\"open\"}",
                "{\"action\":\"close\"}", "{\"action\":\"stop\"}", "{\"action\":\"close\"}" }, actions);
            Assert.True(Captured.Within(() => gateway.Status(1) == "closed"));
        }

        [Fact]
        public void GroupCommandsGoToTheGroupAndItsStatusFollowsMixedWhenMembersDiffer()
        {
            Discovered();

            // The same kinds of command as for a shade, sent to group 1.
            Command("@SGGroup-001 SetDriverPropertyValue PositionProperty 30");
            Command("@SGGroup-001 DoCommand preset 1");
            Command("@SGGroup-001 DoCommand open");
            Assert.True(Captured.Within(() => (string)Last("SGGroup-001", "StatusProperty") == "^labelGroupOpen"));
            Command("@SGGroup-001 DoCommand toggle");
            Command("@SGGroup-001 DoCommand stop");
            Command("@SGGroup-001 DoCommand close");
            Command("@SGGroup-001 SetPreset 4");

            // After close and preset 4, the group's members differ, so the status becomes mixed.
            Assert.True(Captured.Within(() => (string)Last("SGGroup-001", "StatusProperty") == "^labelGroupMixed"));
            // Seven commands, all posted to group 1 and none to a device path.
            Assert.Equal(7, Lines("POST /sgbms/v1/group/1/command").Length);
            Assert.Empty(Lines("POST /sgbms/v1/device/"));
            Assert.NotEmpty(Lines("GET /sgbms/v1/group/1/status"));
        }

        [Fact]
        public void ConnectDisconnectAndAnHttpErrorReachThePairedDevices()
        {
            Discovered();
            object shade = Processor.Devices["SGShade-001"], hub = Processor.Devices["SGHub-SG0001"];

            host.Run("Disconnect");
            host.Run("Connect");
            // The shade starts connected from pairing, then follows Disconnect to false and
            // Connect to true.
            Assert.Equal(new object[] { true, false, true }, captured.Values(shade, "Connected"));

            host.Run("@SGShade-001 DoCommand preset 3");
            // Waits until the hub has reported Connected five times, so the shade's values below
            // are complete.
            Assert.True(Captured.Within(() => captured.Values(hub, "Connected").Count == 5));
            Assert.Equal(new object[] { true, false, true, false, true }, captured.Values(shade, "Connected"));
            Assert.NotEmpty(Lines("-> 400 no preset 3"));
        }

        [Fact]
        public void AnUnreachableGatewayShowsThePairedDevicesDisconnected()
        {
            Discovered();
            gateway.Dispose();

            Assert.True(Captured.Within(() => false.Equals(Last("SGShade-001", "Connected"))));
            Assert.Equal(false, captured.Values(Protocol, "Connected").Last());
        }

        [Fact]
        public void AShadePresetThatIsNotANumberIsRefused()
        {
            Discovered();

            // A non-numeric preset throws FormatException out of Run, a missing index returns the
            // error text, and neither sends a command.
            Assert.Throws<FormatException>(() => host.Run("@SGShade-001 DoCommand preset abc"));
            Assert.Equal("Error: Invalid Preset Index", host.Run("@SGShade-001 DoCommand preset").ToString());
            Assert.Empty(Lines("/command "));
        }
    }
}
