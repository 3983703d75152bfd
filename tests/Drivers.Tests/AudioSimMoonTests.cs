using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using Xunit;
using Zenvatix.Oblavo.AudioSimMoonIp;
using MoonProtocol = Zenvatix.Oblavo.AudioSimMoonIp.AudioSimMoonProtocol;

namespace Drivers.Tests
{
    public sealed class AudioSimMoonTests : IDisposable
    {
        readonly Devices.Moon moon = new Devices.Moon(Devices.StandIn.FreePort());
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();
        DriverHost host;
        MoonProtocol protocol;

        public AudioSimMoonTests()
        {
            moon.Printed += line => { lock (requests) requests.Add(line.Split(new[] { " -> " }, StringSplitOptions.None)[0]); };
            moon.Start();
        }

        public void Dispose()
        {
            captured.Dispose();
            moon.Dispose();
        }

        void Start(params string[] attributes)
        {
            host = DriverHost.Start("AudioSimMoon", "127.0.0.1", moon.Port, attributes);
            // The protocol instance is what Captured looks values up by, and tests also call
            // OnTrialExpired on it directly.
            protocol = (MoonProtocol)((AudioSimMoonIP)host.Device).Protocol;
        }

        string[] Requests()
        {
            lock (requests) return requests.ToArray();
        }

        List<object> Values(string name)
        {
            return captured.Values(protocol, name);
        }

        /// <summary>Runs a line and waits for the status frame it brings (Input is the last value of a frame).</summary>
        void Send(string line)
        {
            // Counting before the run means a frame that was already captured cannot satisfy the
            // wait.
            int frames = Values("Input").Count;
            host.Run(line);
            // Fails the test, naming the line, when Within returns false.
            Assert.True(Captured.Within(() => Values("Input").Count > frames), "no status frame after " + line);
        }

        [Fact]
        public void WithoutALicenceKeyNothingIsSent()
        {
            Start();
            host.Run("PowerOn");
            host.Run("LicKey=");
            Send("MuteOn");

            Assert.Equal(new[] { "moon: MUTE ON" }, Requests());
        }

        [Fact]
        public void WhenTheTrialEndsNothingIsSent()
        {
            Start("LicKey=");
            // The trial is ended by hand, with a null argument, before any command is run.
            protocol.OnTrialExpired(null);
            host.Run("PowerOn");
            host.Run("LicKey=");
            Send("MuteOn");

            Assert.Equal(new[] { "moon: MUTE ON" }, Requests());
        }

        [Fact]
        public void PowerOnOffAndPollShowThePower()
        {
            Start("LicKey=x");
            Send("PowerOn");
            Send("PowerOff");
            Send("PowerPoll");

            // The poll after PowerOff adds a second false: each frame here adds a value even when
            // it repeats the last one.
            Assert.Equal(new object[] { true, false, false }, Values("Power"));
            Assert.Equal(new[] { "moon: PWR ON", "moon: PWR OFF", "moon: STATUS" }, Requests());
            // The wrong key was refused and the trial let the commands out.
            Assert.True(captured.Logged("SimAudio: Licence verification failed"));
        }

        [Fact]
        public void MuteOnOffShowTheMute()
        {
            Start("LicKey=x");
            Send("MuteOn");
            Send("MuteOff");

            Assert.Equal(new object[] { true, false }, Values("Mute"));
        }

        [Fact]
        public void VolumeUpDownAndSetVolumeShowTheVolume()
        {
            Start("LicKey=x");
            // The values trace one step each way from 20: VolumeUp gives 21, VolumeDown gives 20
            // again.
            Send("VolumeUp");
            Send("VolumeDown");
            Send("SetVolume 40");

            // SetVolume shows the new volume at once, then the frame confirms it.
            Assert.Equal(new object[] { 21, 20, 40, 40 }, Values("Volume"));
            Assert.Equal("moon: VOL 0140", Requests().Last());
        }

        [Fact]
        public void SelectingAnInputShowsIt()
        {
            Start("LicKey=x");
            Send("SelectInput Input3");

            Assert.Equal(new object[] { "Input3" }, Values("Input"));
            Assert.Equal("03", moon.Input);
        }

        [Fact]
        public void AStatusFrameShowsOnlyWhenItsLengthMatchesItsHeader()
        {
            Start("LicKey=x");
            var transport = ((AudioSimMoonIP)host.Device).ConnectionTransport;
            transport.DataHandler("#0EA3014000030001\r");
            transport.DataHandler("#0FA300A000020002\r");

            // One value per name shows that only one of the two frames was taken.
            Assert.Equal(new object[] { false }, Values("Power"));
            Assert.Equal(new object[] { true }, Values("Mute"));
            Assert.Equal(new object[] { "Input2" }, Values("Input"));
        }

        [Fact]
        public void AFrameTheParserCannotUseIsIgnoredAndTheNextOneCounts()
        {
            Start("LicKey=x");
            var transport = ((AudioSimMoonIP)host.Device).ConnectionTransport;
            transport.DataHandler("#0FA4014000030003\r");
            // A reply with no feedback is logged and dropped.
            transport.DataHandler("OK\r");
            Send("PowerOn");

            Assert.True(captured.Logged("No feedback in reply: OK"));
            // Each name holds only the value from PowerOn's frame, so the frame injected before it
            // added nothing.
            Assert.Equal(new object[] { true }, Values("Power"));
            Assert.Equal(new object[] { false }, Values("Mute"));
            Assert.Equal(new object[] { 20 }, Values("Volume"));
        }
    }
}
