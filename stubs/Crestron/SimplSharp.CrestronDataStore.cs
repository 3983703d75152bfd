// Stand-in for the processor's data store (Crestron.SimplSharp.CrestronDataStore): typed values under a key, local
// to the program or global to the processor, kept in files so that they survive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Crestron.SimplSharp.CrestronDataStore
{
    public static class CrestronDataStore
    {
        public enum CDS_ERROR { CDS_SUCCESS, CDS_NOT_FOUND }
    }

    /// <summary>
    /// Stand-in only: the setting CRESTRON_DATASTORE names the folder of the store (by default CrestronDataStore in
    /// the user's local application data). Global values live in global.json there, local ones in
    /// &lt;program&gt;.local.json, named after the program that runs.
    /// </summary>
    public static class CrestronDataStoreStatic
    {
        /// <summary>
        /// No get or set here needs a prior InitCrestronDataStore call, unlike the processor's
        /// store, which needs one first.
        /// </summary>
        static readonly object Gate = new object();

        public static CrestronDataStore.CDS_ERROR GetLocalBoolValue(string tag, out bool value) { return Get(false, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetLocalByteValue(string tag, out byte[] value) { return Get(false, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetLocalDoubleValue(string tag, out double value) { return Get(false, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetLocalIntValue(string tag, out int value) { return Get(false, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetLocalLongValue(string tag, out long value) { return Get(false, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetLocalStringValue(string tag, out string value) { return Get(false, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetLocalUintValue(string tag, out uint value) { return Get(false, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetLocalULongValue(string tag, out ulong value) { return Get(false, tag, out value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalBoolValue(string tag, out bool value) { return Get(true, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetGlobalByteValue(string tag, out byte[] value) { return Get(true, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetGlobalDoubleValue(string tag, out double value) { return Get(true, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetGlobalIntValue(string tag, out int value) { return Get(true, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetGlobalLongValue(string tag, out long value) { return Get(true, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetGlobalStringValue(string tag, out string value) { return Get(true, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetGlobalUintValue(string tag, out uint value) { return Get(true, tag, out value); }
        public static CrestronDataStore.CDS_ERROR GetGlobalULongValue(string tag, out ulong value) { return Get(true, tag, out value); }

        public static CrestronDataStore.CDS_ERROR SetLocalBoolValue(string tag, bool value) { return Set(false, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetLocalByteValue(string tag, byte[] value) { return Set(false, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetLocalDoubleValue(string tag, double value) { return Set(false, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetLocalIntValue(string tag, int value) { return Set(false, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetLocalLongValue(string tag, long value) { return Set(false, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetLocalStringValue(string tag, string value) { return Set(false, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetLocalUintValue(string tag, uint value) { return Set(false, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetLocalULongValue(string tag, ulong value) { return Set(false, tag, value); }

        public static CrestronDataStore.CDS_ERROR SetGlobalBoolValue(string tag, bool value) { return Set(true, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalByteValue(string tag, byte[] value) { return Set(true, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalDoubleValue(string tag, double value) { return Set(true, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalIntValue(string tag, int value) { return Set(true, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalLongValue(string tag, long value) { return Set(true, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalStringValue(string tag, string value) { return Set(true, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalUintValue(string tag, uint value) { return Set(true, tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalULongValue(string tag, ulong value) { return Set(true, tag, value); }

        public static CrestronDataStore.CDS_ERROR clearLocal(string tag) { return Change(false, values => values.Remove(tag)); }

        public static CrestronDataStore.CDS_ERROR clearGlobal(string tag) { return Change(true, values => values.Remove(tag)); }

        static CrestronDataStore.CDS_ERROR Get<T>(bool global, string tag, out T value)
        {
            JToken token;
            lock (Gate)
            {
                if (!Read(global).TryGetValue(tag, out token))
                {
                    value = default(T);
                    return CrestronDataStore.CDS_ERROR.CDS_NOT_FOUND;
                }
            }
            value = token.ToObject<T>();
            return CrestronDataStore.CDS_ERROR.CDS_SUCCESS;
        }

        static CrestronDataStore.CDS_ERROR Set<T>(bool global, string tag, T value)
        {
            return Change(global, values => values[tag] = value == null ? JValue.CreateNull() : JToken.FromObject(value));
        }

        static CrestronDataStore.CDS_ERROR Change(bool global, Action<Dictionary<string, JToken>> change)
        {
            lock (Gate)
            {
                Dictionary<string, JToken> values = Read(global);
                change(values);
                Directory.CreateDirectory(Folder);
                File.WriteAllText(FileOf(global), JsonConvert.SerializeObject(values, Formatting.Indented));
            }
            return CrestronDataStore.CDS_ERROR.CDS_SUCCESS;
        }

        static Dictionary<string, JToken> Read(bool global)
        {
            string file = FileOf(global);
            if (!File.Exists(file)) return new Dictionary<string, JToken>();
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            return JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(file), settings) ?? new Dictionary<string, JToken>();
        }

        static string Folder
        {
            get
            {
                return Environment.GetEnvironmentVariable("CRESTRON_DATASTORE") ??
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CrestronDataStore");
            }
        }

        static string FileOf(bool global)
        {
            Assembly program = Assembly.GetEntryAssembly();
            return Path.Combine(Folder, global ? "global.json" : (program == null ? "program" : program.GetName().Name) + ".local.json");
        }
    }
}
