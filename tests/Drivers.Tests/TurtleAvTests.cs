using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;
using Zenvatix.SimplSharp.Example;

namespace Drivers.Tests
{
    /// <summary>Points the stand-in data store of every test at a fresh temporary folder, before any test runs.</summary>
    static class DataStoreFolder
    {
        [ModuleInitializer]
        internal static void UseTemporaryFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "datastore-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CRESTRON_DATASTORE", folder);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { if (Directory.Exists(folder)) Directory.Delete(folder, true); };
        }
    }

    public sealed class TurtleAvTests
    {
        [Fact]
        public void StorageKeepsTypedValuesAndObjectsLocalAndGlobalAcrossRunsUntilCleared()
        {
            string[] local = { "count:int=-5", "size:uint=7", "big:long=-9000000000", "huge:ulong=18000000000000000000",
                "ratio:double=0.25", "on:bool=true", "name:string=Hall", "note:object=hello" };
            string[] global = { "huge:ulong=18000000000000000001", "note:object=world" };
            List<string> stored = Program.Run(new[] { "local" }.Concat(local).ToArray());
            Program.Run(new[] { "global" }.Concat(global).ToArray());

            // Each run makes new helpers that read the store's file again.
            Assert.Equal(stored, Program.Run(new[] { "local" }.Concat(local.Select(v => v.Split('=')[0])).ToArray()));
            Assert.Equal(new[] { "global huge:ulong = 18000000000000000001", "global note:object = world", "global name:string = (none)" },
                Program.Run(new[] { "global", "huge:ulong", "note:object", "name:string" }));

            // A clearing run prints what it reads back after clearing.
            Assert.Equal(new[] { "local count:int = 0", "local note:object = (none)" }, Program.Run(new[] { "local", "clear", "count:int", "note:object" }));
            Assert.Equal(new[] { "global note:object = (none)" }, Program.Run(new[] { "global", "clear", "note:object" }));
            Assert.Equal(new[] { "local name:string = Hall" }, Program.Run(new[] { "local", "name:string" }));
        }
    }
}
