/*
 * Runs the JustAddPower driver against Devices.JustAddPower with four receivers, checking licence
 * gating, route commands, repeat suppression, per-route connections and an unreachable receiver.
 * Printed receiver lines are gathered under a lock, and Requests(n) keeps only receiver n's lines
 * with the reply after " -> " removed. Start returns only after the connect route of input 1 to
 * output 1 has been logged, so each test begins with receiver 1 already holding one request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Host;
using midaLio;
using Xunit;
using Zenvatix.Oblavo.JustAddPower;

namespace Drivers.Tests
{
    public sealed class JustAddPowerTests : IDisposable
    {
        /// <summary>
        /// Channel is indexed from 0, so Channel[1] is receiver 2; the last test routes to output
        /// 6, beyond these four.
        /// </summary>
        readonly Devices.JustAddPower jap = Devices.Receivers.OnFreePort(port => new Devices.JustAddPower(port, 4));
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public JustAddPowerTests()
        {
            jap.Printed += line => { lock (requests) requests.Add(line); };
        }

        public void Dispose()
        {
            captured.Dispose();
            jap.Dispose();
        }

        /// <summary>Starts the driver and waits until its connect route is over.</summary>
        DriverHost Start(params string[] attributes)
        {
            DriverHost host = DriverHost.Start("JustAddPower", "127.0.0.1", jap.Port, attributes);
            // Tests that count requests per receiver rely on this wait, since receiver 1 gets the
            // connect route's request before Start returns.
            Assert.True(Captured.Within(() => captured.Logged("Transport successful switch for: '1' to '1'")));
            return host;
        }

        /// <summary>What each receiver was told, in order.</summary>
        string[] Requests(int receiver)
        {
            string prefix = string.Format("justaddpower: receiver {0} (127.0.0.{0}): ", receiver);
            // Splitting on " -> " keeps only what was sent, so "channel 4 -> ..." becomes "channel
            // 4".
            lock (requests) return requests.Where(r => r.StartsWith(prefix)).Select(r => r.Substring(prefix.Length).Split(new[] { " -> " }, StringSplitOptions.None)[0]).ToArray();
        }

        [Fact]
        public void WithoutALicenceKeyRoutesAreDroppedAndAnEmptyKeyGivesTheTrial()
        {
            DriverHost host = Start();
            // With no key the route is refused with the expired-trial message; an empty key then
            // starts the trial and the next route goes out.
            host.Run("RouteVideoInput input3 output2");
            Assert.True(captured.Logged("JustAddPower: Cannot switch - The trial timer has expired!"));
            host.Run("LicKey=");
            host.Run("RouteVideoInput input4 output2");

            Assert.True(captured.Logged("JustAddPower: Licence verification failed []"));
            // Sending is asynchronous, so wait for receiver 2's line before comparing; input 4
            // becomes "channel 4" and Channel[1] becomes 4.
            Assert.True(Captured.Within(() => Requests(2).Length > 0));
            Assert.Equal(new[] { "channel 4" }, Requests(2));
            Assert.Equal(4, jap.Channel[1]);
        }

        [Fact]
        public void WhenTheTrialEndsRoutesAreDropped()
        {
            DriverHost host = Start("LicKey=WRONG-KEY");
            ((JustAddPowerSwitcherProtocol)((JustAddPowerMulticast)host.Device).Protocol).OnTrialExpired(null);
            // After the trial callback only the connect route has reached receiver 1 and nothing
            // goes to receiver 2.
            host.Run("RouteVideoInput input3 output2");

            Assert.True(captured.Logged("JustAddPower: Trial mode has expired."));
            Assert.True(captured.Logged("JustAddPower: Cannot switch - The trial timer has expired!"));
            Assert.True(Captured.Within(() => Requests(1).Length == 1));
            Assert.Empty(Requests(2));
        }

        [Fact]
        public void ConnectRoutesInputOneToOutputOne()
        {
            DriverHost host = Start();

            // Receiver 1 is tuned to channel 1 by the connect route, and the protocol records
            // Connected as true.
            Assert.True(Captured.Within(() => jap.Channel[0] == 1));
            Assert.True(Captured.Within(() => captured.Values(((JustAddPowerMulticast)host.Device).Protocol, "Connected").Contains(true)));
        }

        [Fact]
        public void RouteVideoTunesReceiverMToChannelN()
        {
            Start("LicKey=x").Run("RouteVideoInput input3 output2");

            Assert.True(Captured.Within(() => Requests(2).Length > 0));
            Assert.Equal(new[] { "channel 3" }, Requests(2));
            Assert.Equal(3, jap.Channel[1]);
        }

        [Fact]
        public void RouteAudioIsTheSameOnTheWireAndARepeatWithin250MsIsDropped()
        {
            DriverHost host = Start("LicKey=x");
            // The identical repeat within 250 ms is dropped, so receiver 4 sees one "channel 2";
            // the route to output 3 differs and also goes out.
            host.Run("RouteAudioInput input2 output4");
            host.Run("RouteAudioInput input2 output4");
            host.Run("RouteAudioInput input2 output3");

            Assert.True(Captured.Within(() => Requests(3).Length > 0 && Requests(4).Length > 0));
            Assert.Equal(new[] { "channel 2" }, Requests(4));
            Assert.Equal(new[] { 2, 2 }, new[] { jap.Channel[2], jap.Channel[3] });
        }

        [Fact]
        public void TwoRoutesWithinASecondEachEndTheirOwnConnection()
        {
            DriverHost host = Start("LicKey=x");
            host.Run("RouteAudioInput input3 output2");
            Thread.Sleep(100); // the first route's timer is due first
            host.Run("RouteVideoInput input4 output3");

            // Waiting for the later route's success line is enough, as the earlier one's timer was
            // due first.
            Assert.True(Captured.Within(() => captured.Logged("Transport successful switch for: '4' to '3'")));
            Assert.True(captured.Logged("Transport successful switch for: '3' to '2'"));
        }

        [Fact]
        public void AnEmptyInputIsIgnoredWithALogLine()
        {
            // The input "null" is treated as OFF, logged as unsupported, and nothing is sent.
            Start("LicKey=x").Run("RouteVideoInput null output2");

            Assert.True(captured.Logged("RouteVideoInput - ignoring 'OFF' for input ID - not supported"));
            Assert.Empty(Requests(2));
        }

        [Fact]
        public void AReceiverThatIsNotListeningIsLogged()
        {
            DriverHost host = Start("LicKey=x");
            object protocol = ((JustAddPowerMulticast)host.Device).Protocol;
            // Wait for the single true from start so the false that follows belongs to the failed
            // send to 127.0.0.6.
            Assert.True(Captured.Within(() => captured.Values(protocol, "Connected").Count == 1));
            host.Run("RouteVideoInput input1 output6");

            Assert.True(Captured.Within(() => captured.Logged("JustAddPower: Transport cannot send to receiver '6' at 127.0.0.6: SOCKET_NOT_CONNECTED")));
            Assert.Equal(new object[] { true, false }, captured.Values(protocol, "Connected"));
        }
    }
}
