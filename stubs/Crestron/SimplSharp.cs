// Stand-in for the processor's platform layer (Crestron.SimplSharp), written from the drivers' calls.
// It hands on to .NET; what the processor would show goes through Processor.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace Crestron.SimplSharp
{
    /// <summary>
    /// Stand-in only: the one hook for what the processor shows. Log text goes to Output, device state to Feedback,
    /// and paired devices or sub-devices are registered in Devices by their id.
    /// </summary>
    public static class Processor
    {
        public static event Action<string> Output;
        public static event Action<object, string, object> Feedback;
        public static readonly ConcurrentDictionary<string, object> Devices = new ConcurrentDictionary<string, object>();

        public static void Print(string line)
        {
            Console.WriteLine(line);
            var output = Output;
            if (output != null) output(line);
        }

        /// <summary>A driver's log line: to its own logger where it has one, else to Output.</summary>
        internal static void Log(Action<string> customLogger, string message)
        {
            if (customLogger != null) customLogger(message);
            else Print(message);
        }

        /// <summary>The text of the data file embedded in a driver's assembly, or null where it has none.</summary>
        internal static string DriverDataFile(System.Reflection.Assembly assembly)
        {
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
            if (name == null) return null;
            using (var reader = new System.IO.StreamReader(assembly.GetManifestResourceStream(name))) return reader.ReadToEnd();
        }

        public static void Report(object source, string name, object value)
        {
            var feedback = Feedback;
            if (feedback != null) feedback(source, name, value);
        }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    public class CTimer : IDisposable
    {
        // Armed timers are held here so that a timer nobody keeps a reference to still fires.
        static readonly ConcurrentDictionary<CTimer, bool> Armed = new ConcurrentDictionary<CTimer, bool>();

        readonly CTimerCallbackFunction callback;
        readonly object userObject;
        readonly Timer timer;
        long dueTime;
        readonly long repeatPeriod;

        public CTimer(CTimerCallbackFunction callbackFunction, long dueTime)
            : this(callbackFunction, null, dueTime, -1) { }

        public CTimer(CTimerCallbackFunction callbackFunction, object userObject, long dueTime)
            : this(callbackFunction, userObject, dueTime, -1) { }

        public CTimer(CTimerCallbackFunction callbackFunction, object userObject, long dueTime, long repeatPeriod)
        {
            callback = callbackFunction;
            this.userObject = userObject;
            this.repeatPeriod = repeatPeriod;
            timer = new Timer(Elapsed, null, Timeout.Infinite, Timeout.Infinite);
            Reset(dueTime);
        }

        public bool Disposed { get; private set; }

        public void Reset()
        {
            Reset(dueTime);
        }

        public void Reset(long dueTime)
        {
            if (Disposed) return;
            this.dueTime = dueTime;
            if (dueTime < 0) { Stop(); return; }
            Armed[this] = true;
            timer.Change(dueTime, repeatPeriod > 0 ? repeatPeriod : Timeout.Infinite);
        }

        public void Stop()
        {
            if (Disposed) return;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            Armed.TryRemove(this, out _);
        }

        public void Dispose()
        {
            if (Disposed) return;
            Stop();
            Disposed = true;
            timer.Dispose();
        }

        void Elapsed(object state)
        {
            if (repeatPeriod <= 0) Armed.TryRemove(this, out _);
            try { callback(userObject); }
            catch (Exception e) { ErrorLog.Error("Timer callback failed: {0}", e); }
        }
    }

    public class CCriticalSection : IDisposable
    {
        readonly object gate = new object();

        public void Enter() { Monitor.Enter(gate); }

        public void Leave() { Monitor.Exit(gate); }

        public void Dispose() { }
    }

    public static class ErrorLog
    {
        public static void Error(string message, params object[] args) { Write("Error", message, args); }

        public static void Warn(string message, params object[] args) { Write("Warning", message, args); }

        public static void Notice(string message, params object[] args) { Write("Notice", message, args); }

        static void Write(string level, string message, object[] args)
        {
            // Callers often pass text that is already formatted, so only format when arguments come with it.
            Processor.Print(level + ": " + (args != null && args.Length > 0 ? string.Format(message, args) : message));
        }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string message, params object[] args)
        {
            Processor.Print(args != null && args.Length > 0 ? string.Format(message, args) : message);
        }

        /// <summary>
        /// Answers from this machine. It has no processor serial number, so "ver" reports none.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            if (command.Trim().ToLowerInvariant() != "ver")
            {
                response = "Bad or Incomplete Command";
                return false;
            }
            response = string.Format("{0} [{1}]", Environment.MachineName, RuntimeInformation.OSDescription);
            return true;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_MAC_ADDRESS
        }

        /// <summary>The MAC address of this machine's first network interface that has one.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .Skip(adapter).FirstOrDefault();
            if (nic == null) return string.Empty;
            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }

    public static class CrestronEnvironment
    {
        public static void Sleep(int milliseconds) { Thread.Sleep(milliseconds); }
    }

    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary(System.Collections.Generic.IDictionary<TKey, TValue> dictionary) : base(dictionary) { }
    }

    public class IPAddress : System.Net.IPAddress
    {
        public IPAddress(byte[] address) : base(address) { }

        public static new IPAddress Parse(string address)
        {
            return new IPAddress(System.Net.IPAddress.Parse(address).GetAddressBytes());
        }
    }

    public class IPEndPoint : System.Net.IPEndPoint
    {
        public IPEndPoint(IPAddress address, int port) : base(address, port) { }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public sealed class MD5 : IDisposable
    {
        readonly System.Security.Cryptography.MD5 hash = System.Security.Cryptography.MD5.Create();

        public static MD5 Create() { return new MD5(); }

        public byte[] ComputeHash(byte[] buffer) { return hash.ComputeHash(buffer); }

        public void Dispose() { hash.Dispose(); }
    }
}
