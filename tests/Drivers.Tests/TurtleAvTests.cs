using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using DriverHost = Host.DriverHost;
using midaLio;
using Xunit;
using Zenvatix.SimplSharp;
using Zenvatix.SimplSharp.Example;

namespace Drivers.Tests
{
    /// <summary>Points the stand-in data store of every test at a fresh temporary folder, before any test runs.</summary>
    static class DataStoreFolder
    {
        [ModuleInitializer]
        internal static void UseTemporaryFolder()
        {
            // Runs before any test, so every helper that reads CRESTRON_DATASTORE uses this
            // folder. The "N" Guid gives each run a new name.
            string folder = Path.Combine(Path.GetTempPath(), "datastore-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CRESTRON_DATASTORE", folder);
            // Deleted only at process exit, so all tests of one run share the folder and its
            // stored values.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { if (Directory.Exists(folder)) Directory.Delete(folder, true); };
        }
    }

    public sealed class TurtleAvTests : IDisposable
    {
        readonly Devices.TurtleAv turtle = new Devices.TurtleAv(Devices.StandIn.FreePort(), 2, 4);
        readonly List<string> requests = new List<string>();
        readonly Captured captured = new Captured();

        public TurtleAvTests()
        {
            // The licence engine is one per process: each test starts with a new one, as a new program run would.
            typeof(LicenceManager2).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            turtle.Printed += line => { lock (requests) requests.Add(line); };
            turtle.Start();
        }

        public void Dispose()
        {
            captured.Dispose();
            turtle.Dispose();
        }

        DriverHost Start(params string[] attributes)
        {
            return DriverHost.Start("TurtleAv", "127.0.0.1", turtle.Port, attributes);
        }

        /// <summary>The video or audio sources the host has been shown for an output.</summary>
        List<object> Sources(DriverHost host, string output, string kind)
        {
            // Reads the values captured for the extender's property "<output> <kind> source", e.g.
            // "decoder4 audio source".
            var protocol = (AAudioVideoSwitcherProtocol)((Zenvatix.Oblavo.TurtleAv.TurtleAv)host.Device).Protocol;
            return captured.Values(protocol.GetExtenderById(output), output + " " + kind + " source");
        }

        int Requests()
        {
            lock (requests) return requests.Count;
        }

        [Fact]
        public void WithoutAKeyTheTrialRunsAndAWrongKeyRestartsIt()
        {
            // A value in the data store licenses nothing: the engine starts invalid, in its trial.
            new CrestronLocalStorageHelper().Set("TurtleAv.OfflineKey", "NOT-A-KEY");
            DriverHost host = Start();
            Assert.True(captured.Logged("TurtleAv - TrialState: No licence - trial mode, 60 minutes left"));
            host.Run("LicKey=wrong-key");
            host.Run("RouteVideoInput encoder2 decoder1");

            // The logged key has no dash: "wrong-key" shows as WRONGKEY.
            Assert.True(captured.Logged("Invalid offline key entered [WRONGKEY]"));
            Assert.True(LicenceManager2.GetInstance().IsTrialActive());
            // The trial still lets the route out: the first decoder's slot becomes 002.
            Assert.True(Captured.Within(() => turtle.Video[0] == "002"));
        }

        [Fact]
        public void WhenTheTrialIsOverSendsAreRefusedAndAWrongKeyDoesNotRestartIt()
        {
            DriverHost host = Start("LicKey=wrong-key");
            // Ends the trial at once instead of waiting out its 60 minutes.
            LicenceManager2.GetInstance().TrialExpired(null);
            host.Run("LicKey=wrong-key");
            host.Run("RouteVideoInput encoder2 decoder1");

            Assert.True(captured.Logged("TurtleAv - TrialState: Trial mode has expired"));
            Assert.True(captured.Logged("Unable to send command - Licence has expired"));
            Assert.Equal("LicenceExpired", LicenceManager2.GetInstance().GetLicenceStatus().ToString());
            // Waits 300 ms and expects not a single request.
            Assert.False(Captured.Within(() => Requests() > 0, 300));
        }

        [Fact]
        public void VideoAndAudioRoutesChangeTheTableAndShowOnTheHost()
        {
            DriverHost host = Start("LicKey=x");
            host.Run("RouteVideoInput encoder2 decoder1");
            host.Run("RouteAudioInput encoder1 decoder4");

            Assert.True(Captured.Within(() => Sources(host, "decoder4", "audio").Count == 1));
            Assert.Equal(new object[] { "encoder1" }, Sources(host, "decoder4", "audio"));
            Assert.Equal(new object[] { "encoder2" }, Sources(host, "decoder1", "video"));
            // One slot per decoder, holding a three-digit encoder number: encoder2 to decoder1
            // puts "002" in the first slot, and "000" means no route.
            Assert.Equal(new[] { "002", "000", "000", "000" }, turtle.Video);
            Assert.Equal(new[] { "000", "000", "000", "001" }, turtle.Audio);
        }

        [Fact]
        public void ClearingARouteSends000AndLeavesTheShownSource()
        {
            DriverHost host = Start("LicKey=x");
            host.Run("RouteVideoInput encoder2 decoder1");
            host.Run("RouteVideoInput null decoder1");
            // Sent after the clear, so once its source shows, the clear's reply has been handled
            // too.
            host.Run("RouteAudioInput encoder1 decoder1");

            // The reply names 000, which is no extender, so the driver leaves decoder1's video source as shown.
            Assert.True(Captured.Within(() => Sources(host, "decoder1", "audio").Count == 1));
            Assert.Equal("000", turtle.Video[0]);
            Assert.Equal(new object[] { "encoder2" }, Sources(host, "decoder1", "video"));
        }

        [Fact]
        public void TheDebugAttributeSwitchesLogging()
        {
            DriverHost host = Start("LicKey=x", "Debug=true");
            host.Run("RouteVideoInput encoder1 decoder2");
            Assert.True(Captured.Within(() => Sources(host, "decoder2", "video").Count == 1));
            host.Run("Debug=false");
            host.Run("RouteAudioInput encoder2 decoder3");

            Assert.True(Captured.Within(() => Sources(host, "decoder3", "audio").Count == 1));
            // Decoder numbers are 100 plus n and encoders three digits: decoder2 is DEC 102 and
            // encoder1 is 001.
            Assert.True(captured.Logged("Zenvatix Debug:TurtleAvProtocol - RouteVideoInput: Command to send: SET DEC 102 SWITCH 001 VIDEO"));
            Assert.True(captured.Logged("Setting video input to encoder1 for output decoder2"));
            // After Debug=false, neither message appears for the audio route.
            Assert.False(captured.Logged("Command to send: SET DEC 103 SWITCH 002 AUDIO"));
            Assert.False(captured.Logged("Setting audio input to encoder2 for output decoder3"));
        }

        [Fact]
        public void AnErrorReplyIsLoggedAndChangesNoRoute()
        {
            DriverHost host = Start("LicKey=x");
            host.Run("RouteVideoInput encoder4 decoder1");

            Assert.True(Captured.Within(() => captured.Logged("Unable to complete command - error no encoder 004")));
            Assert.Empty(Sources(host, "decoder1", "video"));
            Assert.Equal("000", turtle.Video[0]);
        }

        [Fact]
        public void AShortSuccessLineIsSkippedAndTheRouteAfterItCounts()
        {
            DriverHost host = Start("LicKey=x");
            var transport = ((Zenvatix.Oblavo.TurtleAv.TurtleAv)host.Device).ConnectionTransport;
            // Fed straight to the transport. The bare SUCCESS line is skipped, and the status line
            // after it routes encoder2 to decoder1.
            transport.DataHandler("SUCCESS\nDEC STATUS 101 VIDEO SWITCH TO 002\n");

            Assert.Equal(new object[] { "encoder2" }, Sources(host, "decoder1", "video"));
        }

        [Fact]
        public void StorageKeepsTypedValuesAndObjectsLocalAndGlobalAcrossRunsUntilCleared()
        {
            // One value per stored type, including a long below int.MinValue and a ulong above
            // long.MaxValue.
            string[] local = { "count:int=-5", "size:uint=7", "big:long=-9000000000", "huge:ulong=18000000000000000000",
                "ratio:double=0.25", "on:bool=true", "name:string=Hall", "note:object=hello" };
            string[] global = { "huge:ulong=18000000000000000001", "note:object=world" };
            List<string> stored = Program.Run(new[] { "local" }.Concat(local).ToArray());
            Program.Run(new[] { "global" }.Concat(global).ToArray());

            // Each run makes new helpers that read the store's file again.
            Assert.Equal(stored, Program.Run(new[] { "local" }.Concat(local.Select(v => v.Split('=')[0])).ToArray()));
            // Global and local values are kept apart: name was stored only locally, so it reads
            // (none) globally.
            Assert.Equal(new[] { "global huge:ulong = 18000000000000000001", "global note:object = world", "global name:string = (none)" },
                Program.Run(new[] { "global", "huge:ulong", "note:object", "name:string" }));

            // A clearing run prints what it reads back after clearing.
            Assert.Equal(new[] { "local count:int = 0", "local note:object = (none)" }, Program.Run(new[] { "local", "clear", "count:int", "note:object" }));
            Assert.Equal(new[] { "global note:object = (none)" }, Program.Run(new[] { "global", "clear", "note:object" }));
            // Clearing named keys leaves the others: name still reads Hall.
            Assert.Equal(new[] { "local name:string = Hall" }, Program.Run(new[] { "local", "name:string" }));
        }
    }
}
