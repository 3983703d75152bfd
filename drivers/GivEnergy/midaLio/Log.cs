/*
 * Formats log messages with a source and object-name prefix. `LogDebug` writes through a
 * caller-supplied delegate; `LogDebugIf` and `LogNotice` go to `ErrorLog` at notice level,
 * `LogError` at error level and `LogWarning` at warning level. Each applies `string.Format` to the
 * caller's format and arguments before adding the prefix.
 */
using System;

using Crestron.SimplSharp;

namespace midaLio
{
    internal static class Log
    {
        /// <summary>
        /// Writes through the supplied delegate rather than ErrorLog. args are applied with
        /// string.Format, so braces in format must be escaped.
        /// </summary>
        public static void LogDebug(Action<string> log, string source, string objectName, string format, params object[] args)
        {
            var formattedMessage = string.Format(format, args);
            // Debug lines carry a `Debug:` marker after the prefix, which the `ErrorLog` variants
            // other than `LogDebugIf` omit.
            log(string.Format("Zenvatix Debug:{0} - {1}: {2}", source, objectName, formattedMessage));
        }
        /// <summary>
        /// When `debug` is false nothing is formatted, so neither the formatting cost nor a
        /// malformed format string has any effect.
        /// </summary>
        public static void LogDebugIf(bool debug, string source, string objectName, string format, params object[] args)
        {
            if (debug)
            {
                var formattedMessage = string.Format(format, args);
                ErrorLog.Notice("Zenvatix Debug:{0} - {1}: {2}", source, objectName, formattedMessage);
            }
        }

        /// <summary>
        /// The message is formatted once here, and the result is passed into `ErrorLog`'s own
        /// format string as an argument.
        /// </summary>
        public static void LogError(string source, string objectName, string format, params object[] args)
        {
            var formattedMessage = string.Format(format, args);
            ErrorLog.Error("Zenvatix:{0} - {1}: {2}", source, objectName, formattedMessage);
        }

        public static void LogWarning(string source, string objectName, string format, params object[] args)
        {
            var formattedMessage = string.Format(format, args);
            ErrorLog.Warn("Zenvatix:{0} - {1}: {2}", source, objectName, formattedMessage);
        }

        public static void LogNotice(string source, string objectName, string format, params object[] args)
        {
            var formattedMessage = string.Format(format, args);
            ErrorLog.Notice("Zenvatix:{0} - {1}: {2}", source, objectName, formattedMessage);
        }
    }
}
