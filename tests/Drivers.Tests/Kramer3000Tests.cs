/*
 * Runs the Kramer3000 driver against a Devices.Kramer switcher whose Video and Audio tables hold,
 * per output, the routed input number or 0. It checks licence gating, connect and disconnect
 * reporting, routes shown on the host's output extenders, and error replies. Requests() returns
 * the printed lines with the reply after " -> " removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Host;
using Xunit;
using Zenvatix.Oblavo.Kramer3000Tcp;

namespace Drivers.Tests
{
    public sealed class Kramer3000Tests : IDisposable
    {
        /// <summary>
        /// The tables are indexed from 0 by output, so Video[2] is output 3; a route from input 4
        /// gets an ERR reply in the last test.
        /// </summary>
        readonly Devices.Kramer kramer = new Devices.Kramer(Devices.StandIn.FreePort(), 2, 4);
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public Kramer3000Tests()
        {
            kramer.Printed += line => { lock (requests) requests.Add(line); };
            kramer.Start();
        }

        public void Dispose()
        {
            captured.Dispose();
            kramer.Dispose();
        }

        DriverHost Start(params string[] attributes)
        {
            return DriverHost.Start("Kramer3000", "127.0.0.1", kramer.Port, attributes);
        }

        string[] Requests()
        {
            lock (requests) return requests.Select(r => r.Split(new[] { " -> " }, StringSplitOptions.None)[0]).ToArray();
        }

        [Fact]
        public void WithoutALicenceKeyNothingIsSent()
        {
            DriverHost host = Start();
            // The first route, with no key, is dropped; an empty key starts the trial, so only the
            // second is sent, written as "#VID 1>2", input then output.
            host.Run("RouteVideoInput input2 output1");
            host.Run("LicKey=");
            host.Run("RouteVideoInput input1 output2");

            Assert.True(Captured.Within(() => Requests().Length > 0));
            Assert.Equal(new[] { "kramer: #VID 1>2" }, Requests());
        }

        [Fact]
        public void WhenTheTrialEndsNothingIsSent()
        {
            DriverHost host = Start("LicKey=");
            ((Kramer3000TcpProtocol)((Kramer3000Tcp)host.Device).Protocol).OnTrialExpired(null);
            // After the trial callback the video route is dropped; an empty key again restarts the
            // trial, so only the audio route reaches the switcher.
            host.Run("RouteVideoInput input2 output1");
            host.Run("LicKey=");
            host.Run("RouteAudioInput input1 output2");

            Assert.True(Captured.Within(() => Requests().Length > 0));
            Assert.Equal(new[] { "kramer: #AUD 1>2" }, Requests());
        }

        [Fact]
        public void ConnectAndDisconnectAreReported()
        {
            DriverHost host = Start("LicKey=x");
            object protocol = ((Kramer3000Tcp)host.Device).Protocol;
            host.Run("Disconnect");
            host.Run("Connect");
            host.Run("RouteVideoInput input1 output3");

            // Connected goes true, false, true, and a route after reconnecting still reaches
            // output 3.
            Assert.Equal(new object[] { true, false, true }, captured.Values(protocol, "Connected"));
            Assert.True(Captured.Within(() => kramer.Video[2] == 1));
        }

        [Fact]
        public void VideoAndAudioRoutesChangeTheTableAndShowOnTheHost()
        {
            DriverHost host = Start("LicKey=x");
            var protocol = (AAudioVideoSwitcherProtocol)((Kramer3000Tcp)host.Device).Protocol;
            host.Run("RouteVideoInput input2 output1");
            host.Run("RouteAudioInput input1 output4");

            // The audio route is the later one, so waiting for it covers both; each output
            // extender reports its own video or audio source.
            Assert.True(Captured.Within(() => captured.Values(protocol.GetExtenderById("output4"), "output4 audio source").Count == 1));
            Assert.Equal(new object[] { "input2" }, captured.Values(protocol.GetExtenderById("output1"), "output1 video source"));
            Assert.Equal(new[] { 2, 0, 0, 0 }, kramer.Video);
            // The wrong key was refused and the trial let the routes out.
            Assert.True(captured.Logged("Kramer3000: Licence verification failed"));
            Assert.Equal(new[] { 0, 0, 0, 1 }, kramer.Audio);
        }

        [Fact]
        public void AnErrorReplyIsLoggedAndNotShownAsARoute()
        {
            DriverHost host = Start("LicKey=x");
            var protocol = (AAudioVideoSwitcherProtocol)((Kramer3000Tcp)host.Device).Protocol;
            host.Run("RouteVideoInput input4 output1");

            // The ERR reply is logged, no video source is published for output 1 and the
            // switcher's entry stays 0.
            Assert.True(Captured.Within(() => captured.Logged("No route in reply: ~01@VID 4>1 ERR")));
            Assert.Empty(captured.Values(protocol.GetExtenderById("output1"), "output1 video source"));
            Assert.Equal(0, kramer.Video[0]);
        }
    }
}
