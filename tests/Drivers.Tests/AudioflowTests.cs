using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Xunit;
using Zenvatix.Oblavo.Audioflow;

namespace Drivers.Tests
{
    public sealed class AudioflowTests : IDisposable
    {
        // Three zones on the device; the driver data lists zone1 to zone4.
        readonly Devices.Audioflow audioflow = new Devices.Audioflow(Devices.StandIn.FreePort(), 3);
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public AudioflowTests()
        {
            audioflow.Printed += line => { lock (requests) requests.Add(line); };
            audioflow.Start();
        }

        public void Dispose()
        {
            captured.Dispose();
            audioflow.Dispose();
        }

        DriverHost Start(params string[] attributes)
        {
            return DriverHost.Start("Audioflow", "127.0.0.1", audioflow.Port, attributes);
        }

        string[] Requests()
        {
            lock (requests) return requests.Select(r => r.Split(new[] { " -> " }, StringSplitOptions.None)[0]).ToArray();
        }

        [Fact]
        public void WithoutALicenceKeyNothingIsSent()
        {
            DriverHost host = Start();
            host.Run("RouteAudioInput input1 zone1");
            host.Run("LicKey=");
            host.Run("RouteAudioInput input1 zone2");

            Assert.True(Captured.Within(() => Requests().Length > 0));
            // Only zone2 appears because the first route ran before any key was set; the trailing
            // 1 is the on value.
            Assert.Equal(new[] { "audioflow: PUT /zones/2 1" }, Requests());
        }

        [Fact]
        public void WhenTheTrialEndsNothingIsSent()
        {
            DriverHost host = Start("LicKey=");
            ((AudioflowProtocol)((Audioflow)host.Device).Protocol).OnTrialExpired(null);
            host.Run("RouteAudioInput input1 zone1");
            host.Run("LicKey=");
            host.Run("RouteAudioInput input1 zone3");

            Assert.True(Captured.Within(() => Requests().Length > 0));
            Assert.Equal(new[] { "audioflow: PUT /zones/3 1" }, Requests());
        }

        [Fact]
        public void AZoneSwitchesOnWithAnInputAndOffWithNone()
        {
            DriverHost host = Start("LicKey=x");
            host.Run("RouteAudioInput input1 zone2");
            // States is zero-based, so index 1 is zone2.
            Assert.True(Captured.Within(() => audioflow.States[1] == "on"));
            // The wrong key was refused and the trial let the request out.
            Assert.True(captured.Logged("Audioflow: Licence verification failed"));

            host.Run("RouteAudioInput null zone2");
            Assert.True(Captured.Within(() => audioflow.States[1] == "off"));
            // An input sends 1 and a null input sends 0 to the same zone path.
            Assert.Equal(new[] { "audioflow: PUT /zones/2 1", "audioflow: PUT /zones/2 0" }, Requests());
        }

        [Fact]
        public void AnOutputWithNoZoneIsLoggedAndNothingIsSent()
        {
            DriverHost host = Start("LicKey=x");
            // zone9 is not in the driver data, so only the logged error results; the zone3 route
            // after it shows the driver still sends.
            host.Run("RouteAudioInput input1 zone9");
            host.Run("RouteAudioInput input1 zone3");

            Assert.True(captured.Logged("Zenvatix:Audioflow - RouteAudioInput: Object reference not set"));
            Assert.True(Captured.Within(() => Requests().Length > 0));
            Assert.Equal(new[] { "audioflow: PUT /zones/3 1" }, Requests());
        }

        [Fact]
        public void AZoneTheDeviceLacksGets404AndIsLogged()
        {
            Start("LicKey=x").Run("RouteAudioInput input1 zone4");

            Assert.True(Captured.Within(() => captured.Logged("Audioflow - SendRequest: Request to zones/4 unsuccessful - status NotFound")));
            Assert.Equal(new[] { "audioflow: PUT /zones/4" }, Requests());
        }
    }
}
