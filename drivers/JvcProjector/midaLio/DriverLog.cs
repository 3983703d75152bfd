using System;
using Crestron.SimplSharp;

namespace midaLio
{
    /// <summary>
    /// Logging with the driver and method named first.
    /// </summary>
    internal static class DriverLog
    {
        /// <summary>
        /// Formats only when arguments are given, so a message holding braces can be logged without them.
        /// </summary>
        private static string Format(string fmt, object[] args)
        {
            return args.Length > 0 ? string.Format(fmt, args) : fmt;
        }

        /// <summary>
        /// Debug line, written by the given log action.
        /// </summary>
        public static void Write(Action<string> log, string drv, string method, string fmt, object[] args)
        {
            log(string.Format("Zenvatix Debug:{0} - {1}: {2}", drv, method, Format(fmt, args)));
        }

        /// <summary>
        /// Error line in the error log.
        /// </summary>
        public static void Error(string drv, string method, string fmt, object[] args)
        {
            ErrorLog.Error(string.Format("Zenvatix:{0} - {1}: {2}", drv, method, Format(fmt, args)));
        }

        /// <summary>
        /// Notice line in the error log.
        /// </summary>
        public static void Notice(string drv, string method, string fmt, object[] args)
        {
            ErrorLog.Notice(string.Format("Zenvatix:{0} - {1}: {2}", drv, method, Format(fmt, args)));
        }
    }
}
