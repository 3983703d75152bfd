using System;
using Crestron.SimplSharp;

namespace midaLio
{
    /// <summary>
    /// Implements safe logging along multiline systems.
    /// </summary>
    static class DebugLogger
    {
        /// <summary>
        /// Responsible for string formatting and returning logging.
        /// </summary>
        /// <param name="msg">format string for sending to error log</param>
        /// <param name="args">parameters for the string if required.</param>
        /// <returns>formated message</returns>
        private static string FormatMessage(string msg, object[] args)
        {
            // Format is skipped when there are no arguments, so a message holding literal braces
            // can be logged without args.
            return args.Length > 0 ? string.Format(msg, args) : msg;
        }

        /// <summary>
        /// Debug Log method for Notify.
        /// Calls external event handler.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="driver">specified what driver this is for</param>
        /// <param name="method">Which method is calling the log</param>
        /// <param name="message">Message to be logged</param>
        /// <param name="args">string format arguments.</param>
        public static void LogDebug(Action<string> action, string driver, string method, string message, object[] args)
        {
            // The caller supplies the output action, which must not be null.
            action.Invoke($"Zenvatix Debug:{driver} - {method}: {FormatMessage(message, args)}");
        }

        /// <summary>
        /// Debug Log method for Notify.
        /// Logs to the error log when enabled.
        /// </summary>
        /// <param name="logEvent"></param>
        /// <param name="driver">specified what driver this is for</param>
        /// <param name="method">Which method is calling the log</param>
        /// <param name="message">Message to be logged</param>
        /// <param name="args">string format arguments.</param>
        public static void LogDebugWhen(bool logEvent, string driver, string method, string message, object[] args)
        {
            // Returns before formatting, so a disabled call does not pay for string.Format.
            if (!logEvent)
            {
                return;
            }

            ErrorLog.Notice($"Zenvatix Debug:{driver} - {method}: {FormatMessage(message, args)}");
        }

        /// <summary>
        /// Logs an error to the error log.
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="method"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public static void LogError(string driver, string method, string message, object[] args)
        {
            ErrorLog.Error($"Zenvatix:{driver} - {method}: {FormatMessage(message, args)}");
        }

        /// <summary>
        /// Logs a warning to the error log.
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="method"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public static void LogWarning(string driver, string method, string message, object[] args)
        {
            ErrorLog.Warn($"Zenvatix:{driver} - {method}: {FormatMessage(message, args)}");
        }

        /// <summary>
        /// Prints to the error log
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="method"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public static void LogNotice(string driver, string method, string message, object[] args)
        {
            ErrorLog.Notice($"Zenvatix:{driver} - {method}: {FormatMessage(message, args)}");
        }

        /// <summary>
        /// Discards the message.
        /// </summary>
        /// <param name="driver"></param>
        /// <param name="method"></param>
        /// <param name="message"></param>
        /// <param name="args"></param>
        public static void LogDiscard(string driver, string method, string message, object[] args)
        {

        }
    }
}
