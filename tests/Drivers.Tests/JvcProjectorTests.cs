/*
 * Runs the JvcProjector driver against Devices.Jvc projectors, each started on a free port with a
 * network password and an idle time in ms, checking the licence trial, the PJREQ handshake with
 * no, plain and hashed passwords, power, input and remote keys, and reconnecting after the
 * projector drops an idle link. Projector and Start add each projector and driver to started, and
 * Dispose releases them in reverse order, so drivers go before the projectors they connect to.
 * Printed lines are stored without their "jvc: " prefix so tests compare them directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.BasicDriver;
using Host;
using midaLio;
using Xunit;

namespace Drivers.Tests
{
    public sealed class JvcProjectorTests : IDisposable
    {
        readonly List<string> requests = new List<string>();
        readonly List<IDisposable> started = new List<IDisposable>();
        readonly Captured captured = new Captured();
        /// <summary>
        /// The default projector, with no password and idle 0, built in the constructor so each
        /// test has one.
        /// </summary>
        readonly Devices.Jvc jvc;

        public JvcProjectorTests()
        {
            jvc = Projector("", 0);
        }

        public void Dispose()
        {
            // Disposing the drivers releases the licence engine, so the next test starts a new one.
            foreach (IDisposable item in started.AsEnumerable().Reverse()) item.Dispose();
            captured.Dispose();
        }

        Devices.Jvc Projector(string password, int idleMs)
        {
            var projector = new Devices.Jvc(Devices.StandIn.FreePort(), password, idleMs);
            // Cuts the five characters of "jvc: ", so "jvc: ?PW -> 0 (standby)" is stored as "?PW
            // -> 0 (standby)".
            projector.Printed += line => { lock (requests) requests.Add(line.Substring("jvc: ".Length)); };
            projector.Start();
            started.Add(projector);
            return projector;
        }

        DriverHost Start(Devices.Jvc projector, params string[] attributes)
        {
            DriverHost host = DriverHost.Start("JvcProjector", "127.0.0.1", projector.Port, attributes);
            // Added after the projector it connects to, so the reversed loop in Dispose releases
            // the driver first.
            started.Add((ABaseDevice)host.Device);
            return host;
        }

        static object Protocol(DriverHost host)
        {
            // Read through ABaseDevice, so the helper serves any driver built on that base.
            return ((ABaseDevice)host.Device).Protocol;
        }

        [Fact]
        public void WithoutAKeyTheTrialRunsAndAWrongKeyIsRefused()
        {
            DriverHost host = Start(jvc);
            Assert.True(captured.Logged("JvcDila - TrialState: No licence yet - trial mode for 60 minutes"));

            // A wrong key is rejected but leaves the trial running, so PowerOn still takes the
            // projector to warming.
            host.Run("LicKey=WRONG-KEY");
            Assert.True(captured.Logged("JvcDila - ApplyOfflineKey: Invalid offline key entered for MAC Address"));
            host.Run("PowerOn");
            Assert.Equal("warming", jvc.Power);
        }

        [Fact]
        public void WhenTheTrialEndsNothingIsSent()
        {
            DriverHost host = Start(jvc);
            // Fires expiry on the shared LicenceService instance; afterwards PowerOn is blocked
            // and no PW line reaches the projector.
            LicenceService.Instance().TrialExpired(null);

            host.Run("PowerOn");
            Assert.True(captured.Logged("JvcDila - TrialState: Trial mode has expired"));
            Assert.Equal("standby", jvc.Power);
            Assert.DoesNotContain(requests, r => r.StartsWith("PW"));
        }

        [Fact]
        public void ConnectsWithoutAPasswordWithTheNetworkPasswordAndWithItHashed()
        {
            Devices.Jvc locked = Projector("secret", 0);
            // The default projector with no password, then the locked one with the plain and the
            // hashed password; each driver records Connected once and the projectors print one
            // acceptance line per handshake, in start order.
            DriverHost[] hosts = { Start(jvc), Start(locked, "NetPass=secret"), Start(locked, "NetPass=secret", "PassEncrypt=true") };

            foreach (DriverHost host in hosts) Assert.Equal(new object[] { true }, captured.Values(Protocol(host), "Connected"));
            Assert.Equal(new[] { "PJREQ with no password accepted", "PJREQ with plain password accepted", "PJREQ with hashed password accepted" }, requests);
        }

        [Fact]
        public void PowerOnOffAndPollReportThePower()
        {
            DriverHost host = Start(jvc);
            // Three polls give three Power values, one before PowerOn, one after it and one after
            // PowerOff.
            foreach (string line in new[] { "PowerPoll", "PowerOn", "PowerPoll", "PowerOff", "PowerPoll" }) host.Run(line);

            // Warming up reads as on, cooling down as off.
            Assert.Equal(new object[] { false, true, false }, captured.Values(Protocol(host), "Power"));
            Assert.Equal(new[] { "?PW -> 0 (standby)", "?PW -> 3 (warming)", "?PW -> 2 (cooling)" }, requests.Where(r => r.StartsWith("?PW")));
        }

        [Fact]
        public void InputSelectAndPoll()
        {
            DriverHost host = Start(jvc);
            // Hdmi2 is sent as input 7, and polling maps 7 back to Hdmi2.
            host.Run("SetInputSource Hdmi2");
            Assert.Equal("7", jvc.Input);

            host.Run("InputPoll");
            Assert.Equal(new object[] { "Hdmi2" }, captured.Values(Protocol(host), "Input"));
        }

        [Fact]
        public void MenuInfoEnterAndArrowsSendTheirKeyCodes()
        {
            DriverHost host = Start(jvc);
            foreach (string line in new[] { "Menu", "Info", "Enter", "ArrowKey Up", "ArrowKey Down", "ArrowKey Left", "ArrowKey Right" }) host.Run(line);

            // Each key's RC code and name are compared in send order, with the reply after " ->"
            // cut off.
            Assert.Equal(new[] { "RC732E (Menu)", "RC734D (Info)", "RC732F (Enter)", "RC7301 (Up)", "RC7302 (Down)", "RC7336 (Left)", "RC7334 (Right)" },
                requests.Where(r => r.StartsWith("RC")).Select(r => r.Substring(0, r.IndexOf(" ->"))));
        }

        [Fact]
        public void AWrongNetworkPasswordFailsTheHandshake()
        {
            // The wrong password makes the projector close the link without PJACK, so Connected
            // records no value.
            DriverHost host = Start(Projector("secret", 0), "NetPass=wrong");

            Assert.True(captured.Logged("Handshake failed - Expected PJACK but got nothing!"));
            Assert.Empty(captured.Values(Protocol(host), "Connected"));
            Assert.Contains("PJREQ_ refused: wrong network password, link closed", requests);
        }

        [Fact]
        public void WhenTheProjectorClosesTheLinkTheNextCommandReconnectsOnce()
        {
            // With idle 300 ms the projector closes the link after hearing nothing that long; the
            // test waits for that line.
            DriverHost host = Start(Projector("", 300));
            Assert.True(Captured.Within(() => { lock (requests) return requests.Contains("no command for 300 ms, link closed"); }));

            // The next command finds the link closed and reconnects, so Connected goes true,
            // false, true and the no-password handshake is accepted twice.
            host.Run("PowerPoll");
            Assert.True(captured.Logged("Attempting a reconnect"));
            Assert.Equal(new object[] { true, false, true }, captured.Values(Protocol(host), "Connected"));
            Assert.Equal(2, requests.Count(r => r == "PJREQ with no password accepted"));
        }
    }
}
