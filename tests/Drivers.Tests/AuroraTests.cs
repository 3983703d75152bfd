using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.SimplSharp;
using Host;
using midaLio;
using Xunit;
using Zenvatix.Oblavo.AuroraRxSwitcher;

namespace Drivers.Tests
{
    public sealed class AuroraTests : IDisposable
    {
        /// <summary>
        /// The hostname probe sent to receiver 1 on connect; every expected request list starts
        /// with it.
        /// </summary>
        const string Probe = "aurora: receiver 1 (127.0.0.1): get remote_hostname";
        /// <summary>
        /// Four receivers, on a port chosen by OnFreePort.
        /// </summary>
        readonly Devices.Aurora aurora = Devices.Receivers.OnFreePort(port => new Devices.Aurora(port, 4));
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public AuroraTests()
        {
            aurora.Printed += line => { lock (requests) requests.Add(line); };
        }

        public void Dispose()
        {
            captured.Dispose();
            aurora.Dispose();
        }

        DriverHost Start(params string[] attributes)
        {
            return DriverHost.Start("Aurora", "127.0.0.1", aurora.Port, attributes);
        }

        string[] Requests()
        {
            lock (requests) return requests.Select(r => r.Split(new[] { " -> " }, StringSplitOptions.None)[0]).ToArray();
        }

        /// <summary>The transport takes one connection a second: waits until it has closed the last one.</summary>
        void Closed()
        {
            Assert.True(Captured.Within(() => aurora.Open == 0));
            Thread.Sleep(50);
        }

        [Fact]
        public void WithoutALicenceKeyNothingIsSentAndAnEmptyKeyGivesTheTrial()
        {
            DriverHost host = Start();
            // Waits out the probe's connection so the route below is not dropped by the one-second
            // spacing.
            Closed();
            host.Run("RouteVideoInput 1 2");
            // With no key at all, the route is refused.
            Assert.True(captured.Logged("Cannot send Command, licence has expired"));
            host.Run("LicKey=");
            // An empty key falls back to trial, so this route reaches receiver 2; with no HostId
            // set, input 1 names encoder 0000.
            host.Run("RouteVideoInput 1 2");

            Assert.True(captured.Logged("Aurora - Init: Licence verification failed [] - Falling back to trial mode"));
            Assert.Equal(new[] { Probe, "aurora: receiver 2 (127.0.0.2): join HDMI vpx-series-enc-0000 display" }, Requests());
        }

        [Fact]
        public void WhenTheTrialEndsNothingIsSent()
        {
            DriverHost host = Start("LicKey=WRONG-KEY");
            Closed();
            ((AuroraProtocol)((AuroraAvOverIp)host.Device).Protocol).OnLicenceTimerElapsed(null);
            host.Run("RouteVideoInput 1 2");

            Assert.True(captured.Logged("Cannot send Command, licence has expired"));
            Assert.Equal(new[] { Probe }, Requests());
        }

        [Fact]
        public void HostIdAndHostnameNameTheEncoder()
        {
            // The expected names fit encoder number = HostId + input − 1: 100 + 5 − 1 = 104 for
            // the first route and 100 + 1 − 1 = 100 for the second, whose prefix changes to vlx
            // once Hostname is false.
            DriverHost host = Start("LicKey=x", "HostId=100", "Hostname=true");
            Closed();
            host.Run("RouteVideoInput 5 1");
            Closed();
            host.Run("Hostname=false");
            host.Run("RouteVideoInput 1 2");

            Assert.Equal(new[] { Probe, "aurora: receiver 1 (127.0.0.1): join HDMI vpx-series-enc-0104 display",
                "aurora: receiver 2 (127.0.0.2): join HDMI vlx-series-enc-0100 display" }, Requests());
        }

        [Fact]
        public void ConnectProbesReceiverOne()
        {
            DriverHost host = Start("LicKey=x");

            Assert.Equal(new[] { Probe }, Requests());
            // Connected is reported once, as true, after the probe.
            Assert.Equal(new object[] { true }, captured.Values(((AuroraAvOverIp)host.Device).Protocol, "Connected"));
            Assert.True(captured.Logged("Sent to data Handler = remote_hostname none"));
        }

        [Fact]
        public void ARouteWithinASecondOfTheLastIsDropped()
        {
            // There is no Closed after Start, so this route comes within a second of the probe's
            // connection and is dropped.
            Start("LicKey=x").Run("RouteVideoInput 1 2");

            Assert.True(captured.Logged("! Cannot send command to unit 2"));
            Assert.Equal(new[] { Probe }, Requests());
        }

        [Fact]
        public void ClearingAnOutputLeaves()
        {
            DriverHost host = Start("LicKey=x", "HostId=1");
            Closed();
            host.Run("RouteVideoInput 2 3");
            // Joined is zero-based, so index 2 is receiver 3; with HostId 1, input 2 names encoder
            // 1 + 2 − 1 = 0002.
            Assert.Equal("vpx-series-enc-0002", aurora.Joined[2]);
            Closed();
            // NONE as the input makes receiver 3 leave, which clears its join.
            host.Run("RouteVideoInput NONE 3");

            Assert.Null(aurora.Joined[2]);
            Assert.Equal("aurora: receiver 3 (127.0.0.3): leave HDMI", Requests().Last());
        }

        [Fact]
        public void RouteAudioOnlyLogs()
        {
            DriverHost host = Start("LicKey=x");
            Closed();
            // An audio route only logs; the request list holds just the probe.
            host.Run("RouteAudioInput 1 2");

            Assert.True(captured.Logged("RouteAudio 1 to 2"));
            Assert.Equal(new[] { Probe }, Requests());
        }

        [Fact]
        public void ASendThatOutlastsTheSecondEndsWithoutAnException()
        {
            DriverHost host = Start("LicKey=x");
            Closed();
            // The processor takes a second over the line logged after the send, so the timer lets the client go first.
            Action<string> slow = line => { if (line.Contains("sent to '2' at 127.0.0.2")) Thread.Sleep(1200); };
            // Processor.Output is static, so the slow handler is attached only around this route
            // and removed right after Run returns.
            Processor.Output += slow;
            host.Run("RouteVideoInput 1 2");
            Processor.Output -= slow;

            Assert.True(captured.Logged("successful switch for: '1' to '2'"));
            // The switch succeeds and no transport exception is logged, although the send
            // outlasted the second.
            Assert.False(captured.Logged("Transport: exception"));
        }

        [Fact]
        public void AReceiverThatIsNotListeningIsLoggedAndTheNextRouteWorks()
        {
            DriverHost host = Start("LicKey=x", "HostId=1");
            Closed();
            host.Run("RouteVideoInput 1 5");
            host.Run("RouteVideoInput 2 1");

            Assert.True(captured.Logged("cannot connect to receiver '5' at 127.0.0.5: SOCKET_NOT_CONNECTED"));
            // Receiver 1 at index 0 joined encoder 1 + 2 − 1 = 0002, so the failed connection did
            // not block the next route.
            Assert.Equal("vpx-series-enc-0002", aurora.Joined[0]);
        }
    }
}
