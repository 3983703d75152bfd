using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.SimplSharp;

namespace Drivers.Tests
{
    /// <summary>What the processor shows while a test runs: log lines and feedback.</summary>
    public sealed class Captured : IDisposable
    {
        readonly List<string> lines = new List<string>();
        readonly List<Tuple<object, string, object>> feedback = new List<Tuple<object, string, object>>();

        public Captured()
        {
            Processor.Output += OnOutput;
            Processor.Feedback += OnFeedback;
        }

        public bool Logged(string text)
        {
            lock (lines) return lines.Any(l => l.Contains(text));
        }

        /// <summary>The values reported under a name by one source, oldest first.</summary>
        public List<object> Values(object source, string name)
        {
            lock (feedback) return feedback.Where(f => f.Item1 == source && f.Item2 == name).Select(f => f.Item3).ToList();
        }

        static readonly object hostsGate = new object();

        /// <summary>
        /// Points a host (or host:port) that a driver's code names at a stand-in's port on this machine, through the
        /// stand-in HTTP client's CRESTRON_HOSTS setting; test classes starting at once each add their own entry.
        /// </summary>
        public static void PointHost(string host, int port)
        {
            lock (hostsGate)
            {
                string hosts = Environment.GetEnvironmentVariable("CRESTRON_HOSTS");
                Environment.SetEnvironmentVariable("CRESTRON_HOSTS",
                    (string.IsNullOrEmpty(hosts) ? string.Empty : hosts + ",") + host + "=http://127.0.0.1:" + port);
            }
        }

        /// <summary>Waits up to a few seconds for a condition that another thread brings about.</summary>
        public static bool Within(Func<bool> condition, int milliseconds = 5000)
        {
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited >= milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Processor.Output -= OnOutput;
            Processor.Feedback -= OnFeedback;
        }

        void OnOutput(string line)
        {
            lock (lines) lines.Add(line);
        }

        void OnFeedback(object source, string name, object value)
        {
            lock (feedback) feedback.Add(Tuple.Create(source, name, value));
        }
    }
}
