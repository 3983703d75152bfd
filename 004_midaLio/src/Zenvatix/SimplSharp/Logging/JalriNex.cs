namespace Zenvatix.SimplSharp.Logging
{
    using System;
    using Crestron.SimplSharp;

    public static class JalriNex
    {
        /// <summary>
        /// The message is formatted before logging, so a literal brace in fmt without args can
        /// still throw FormatException.
        /// </summary>
        public static void OblavoLog(Action<string> logger, string module, string methodId, string fmt, params object[] args)
        {
            var msg = string.Format(fmt, args);

            logger(string.Format("{0}::::{1} - {2}: {3}", "Zenvatix Debug", module, methodId, msg));
        }

        public static void SimplLog(bool debug, string module, string methodId, string fmt, params object[] args)
        {
            // Nothing is formatted or logged when debug is false.
            if (debug)
            {
                var msg = string.Format(fmt, args);

                ErrorLog.Notice(string.Format("{0}::::{1} - {2}: {3}", "Zenvatix Debug", module, methodId, msg));
            }
        }

        public static void Error(string module, string methodId, string fmt, params object[] args)
        {
            var msg = string.Format(fmt, args);

            ErrorLog.Error(string.Format("{0}::::{1} - {2}: {3}", "Zenvatix", module, methodId, msg));
        }

        public static void Warn(string module, string methodId, string fmt, params object[] args)
        {
            var msg = string.Format(fmt, args);

            ErrorLog.Warn(string.Format("{0}::::{1} - {2}: {3}", "Zenvatix", module, methodId, msg));
        }

        public static void Notice(string module, string methodId, string fmt, params object[] args)
        {
            var msg = string.Format(fmt, args);

            ErrorLog.Notice(string.Format("{0}::::{1} - {2}: {3}", "Zenvatix", module, methodId, msg));
        }
    }
}
