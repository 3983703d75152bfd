/*
 * Runs the Hikvision driver through DriverHost against a local Devices.Hikvision NVR on a free
 * port, checking licence gating, capability loading, output choice, camera layouts, PTZ motion and
 * HTTP error logging. Each test gets its own NVR, started in the constructor, and its own
 * Captured, which records log lines and property values; Dispose releases both. The NVR's printed
 * request lines are gathered under a lock into requests. Tests start the host with attribute
 * strings, issue commands with Run, then assert on the NVR's Layouts and Motion tables, the
 * printed lines and the captured log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.RAD.Common.Enums;
using Host;
using welraVio;
using Xunit;
using Zenvatix.Oblavo.Hikvision;

namespace Drivers.Tests
{
    public sealed class HikvisionTests : IDisposable
    {
        /// <summary>
        /// The admin/secret pair is what the NVR accepts, so tests that pass Pass=wrong get a 401
        /// on the capabilities read.
        /// </summary>
        readonly Devices.Hikvision nvr = new Devices.Hikvision(Devices.StandIn.FreePort(), "admin", "secret");
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public HikvisionTests()
        {
            // The handler is attached before Start so lines printed once the NVR listens are kept;
            // the list is locked here and in Sent because lines can arrive while a test reads it.
            nvr.Printed += line => { lock (requests) requests.Add(line); };
            nvr.Start();
        }

        public void Dispose()
        {
            captured.Dispose();
            nvr.Dispose();
        }

        DriverHost Start(params string[] attributes)
        {
            return DriverHost.Start("Hikvision", "127.0.0.1", nvr.Port, attributes);
        }

        DriverHost StartInTrial(params string[] attributes)
        {
            // Prepends a key that fails verification plus valid credentials, and a failed key
            // leaves the driver in its trial, so commands still reach the NVR; extra attributes
            // follow, so StartInTrial("Output=vga") passes four.
            return Start(new[] { "LicKey=WRONG-KEY", "User=admin", "Pass=secret" }.Concat(attributes).ToArray());
        }

        bool Sent(string text)
        {
            // Substring match over every printed line, so fragments such as "continuous" or
            // "capabilities -> 401" match anywhere in a line.
            lock (requests) return requests.Any(r => r.Contains(text));
        }

        [Fact]
        public void AnEmptyLicenceKeyGivesTheTrialAndNothingIsSentWhenItEnds()
        {
            // An empty key still logs a failed verification with empty brackets, yet the trial
            // lets ChannelUp through and camera 2 alone fills HDMI.
            DriverHost host = Start("LicKey=", "User=admin", "Pass=secret");
            Assert.True(captured.Logged("Hikvision: Licence verification failed []"));
            host.Run("ChannelUp");
            Assert.Equal(new[] { 2 }, nvr.Layouts["HDMI"]);

            ((HikvisionCableBoxProtocol)((HikvisionNvrTcp)host.Device).Protocol).OnTrialExpired(null);
            // After the trial callback neither the next camera nor a continuous move reaches the
            // NVR, so HDMI keeps camera 2.
            host.Run("ChannelUp");
            host.Run("PressArrowKey Up");

            Assert.Equal(new[] { 2 }, nvr.Layouts["HDMI"]);
            Assert.False(Sent("continuous"));
        }

        [Fact]
        public void WithoutALicenceKeyOnlyTheCapabilitiesAreRead()
        {
            DriverHost host = Start("User=admin", "Pass=secret");
            host.Run("Guide");
            host.Run("PressArrowKey Up");

            // The exact one-item list shows that with no LicKey the capabilities GET is sent once
            // and that Guide and the arrow key send nothing.
            Assert.Equal(new[] { "hikvision: GET /ISAPI/System/Video/outputs/PreviewSwitch/capabilities" }, requests);
        }

        [Fact]
        public void CredentialsLoadTheCapabilitiesAndOutputChoosesTheOutput()
        {
            // Output=vga is matched to the NVR's 'VGA' output, so layouts go there and HDMI gets
            // none.
            DriverHost host = StartInTrial("Output=vga");
            Assert.True(Sent("GET /ISAPI/System/Video/outputs/PreviewSwitch/capabilities"));
            Assert.True(captured.Logged("Hikvision: Selected 'VGA' for switching output."));

            host.Run("ChannelUp");
            Assert.Equal(new[] { 2 }, nvr.Layouts["VGA"]);
            Assert.False(nvr.Layouts.ContainsKey("HDMI"));
        }

        [Fact]
        public void DigitsShowThatCameraAloneAfterASecond()
        {
            DriverHost host = StartInTrial();
            host.Run("KeypadNumber 0");
            host.Run("KeypadNumber 6");

            // The camera is shown only after a pause, so the check polls with Captured.Within;
            // digits 0 then 6 select camera 6.
            Assert.True(Captured.Within(() => nvr.Layouts.ContainsKey("HDMI")));
            Assert.Equal(new[] { 6 }, nvr.Layouts["HDMI"]);
        }

        [Fact]
        public void TheGridKeyShowsTheGridListInTheSmallestLayoutThatHoldsIt()
        {
            DriverHost host = StartInTrial("GridList=3,1,2,8,5");
            host.Run("Guide");

            // Five cameras do not fit a 2x2 grid, so the 3x3 layout is used, the GridList order is
            // kept and the four spare panes are 0.
            Assert.Equal(new[] { 3, 1, 2, 8, 5, 0, 0, 0, 0 }, nvr.Layouts["HDMI"]);
        }

        [Fact]
        public void NextAndPreviousCameraWrapAtTheCameraCount()
        {
            DriverHost host = StartInTrial("CamCount=3");
            var shown = new List<int>();
            foreach (string key in new[] { "ChannelDown", "ChannelDown", "ChannelUp", "ChannelUp" })
            {
                host.Run(key);
                shown.Add(nvr.Layouts["HDMI"].Single());
            }

            // With CamCount=3 and starting at camera 1, Down wraps to 3, Down gives 2, Up gives 3
            // and Up wraps past 3 to 1.
            Assert.Equal(new[] { 3, 2, 3, 1 }, shown);
        }

        [Fact]
        public void KeysMoveTheViewedCameraAndReleasingThemStopsIt()
        {
            DriverHost host = StartInTrial();
            host.Run("ChannelUp");
            host.Run("PressArrowKey Up");
            host.Run("PressArrowKey Left");
            // Up and Left together leave the first two motion values non-zero and the third zero;
            // ReleaseArrowKey zeroes all three.
            Assert.Equal(new[] { -50, 50, 0 }, nvr.Motion[2]);
            host.Run("ReleaseArrowKey");
            Assert.Equal(new[] { 0, 0, 0 }, nvr.Motion[2]);

            host.Run("PageDown");
            // PageDown drives only the third value, -50, and ReleasePage clears it.
            Assert.Equal(new[] { 0, 0, -50 }, nvr.Motion[2]);
            host.Run("ReleasePage");
            Assert.Equal(new[] { 0, 0, 0 }, nvr.Motion[2]);
        }

        [Fact]
        public void ShowPtzTurnsPtzSupportOn()
        {
            DriverHost host = StartInTrial();
            var device = (HikvisionNvrTcp)host.Device;
            Assert.False(device.DriverData.CrestronSerialDeviceApi.DeviceSupport[CommonFeatureSupport.PTZ]);

            // PTZ support starts off and this attribute, run after start, turns it on.
            host.Run("ShowPtz=true");

            Assert.True(device.DriverData.CrestronSerialDeviceApi.DeviceSupport[CommonFeatureSupport.PTZ]);
        }

        [Fact]
        public void WrongCredentialsAreLoggedAs401()
        {
            Start("LicKey=x", "User=admin", "Pass=wrong");

            // The NVR prints the 401 it returns and the driver logs it as an HTTP exception.
            Assert.True(Sent("capabilities -> 401"));
            Assert.True(captured.Logged("Hikvision/ISAPI: Http Exception [401]"));
        }

        [Fact]
        public void AGridWithoutTheCapabilitiesIsLoggedAsFailed()
        {
            DriverHost host = Start("LicKey=x", "User=admin", "Pass=wrong", "GridList=1,2");
            // With no capabilities the driver knows no preview frames, so Guide with a GridList is
            // refused with its own log line.
            host.Run("Guide");

            Assert.True(captured.Logged("The GRID command failed - the NVR reported no preview frames"));
        }

        [Fact]
        public void AGridChannelTheNvrLacksGetsTheErrorStatusLogged()
        {
            DriverHost host = StartInTrial("GridList=1,12");
            host.Run("Guide");

            // Channel 12 is unknown to the NVR, which answers 400; the grid fails as a whole and
            // HDMI gets no layout, although channel 1 exists.
            Assert.True(Sent("400 no channel 12"));
            Assert.True(captured.Logged("Hikvision/ISAPI: Http Exception [400]"));
            Assert.True(captured.Logged("The GRID command failed - check logs"));
            Assert.False(nvr.Layouts.ContainsKey("HDMI"));
        }
    }
}
