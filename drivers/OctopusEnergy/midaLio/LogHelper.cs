/*
 * Formats log messages for the driver and passes them to a caller-supplied delegate with a fixed
 * level. The five helpers differ only in the LogEntryLevel they pass, and logPrefix goes through
 * unchanged as the delegate's first argument.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace midaLio
{
    /// <summary>
    /// Each helper formats the message, then prefixes it as "Zenvatix:{logKey} - {function}:
    /// {message}".
    /// </summary>
    static class LogHelper
    {
        public static void LogDebug(Action<string, LogEntryLevel, string> logger, string logPrefix, string logKey, string functionName, string format, params object[] args)
        {
            // format follows string.Format rules, so any literal brace must be doubled, and a
            // placeholder index beyond the length of args throws FormatException.
            string message = string.Format(format, args);
            logger(logPrefix, LogEntryLevel.Debug, string.Format("Zenvatix:{0} - {1}: {2}", logKey, functionName, message));
        }

        public static void LogError(Action<string, LogEntryLevel, string> logger, string logPrefix, string logKey, string functionName, string format, params object[] args)
        {
            string message = string.Format(format, args);
            logger(logPrefix, LogEntryLevel.Error, string.Format("Zenvatix:{0} - {1}: {2}", logKey, functionName, message));
        }

        /// <summary>
        /// Same formatting as the other helpers, tagged with LogEntryLevel.Fatal.
        /// </summary>
        public static void LogFatal(Action<string, LogEntryLevel, string> logger, string logPrefix, string logKey, string functionName, string format, params object[] args)
        {
            string message = string.Format(format, args);
            logger(logPrefix, LogEntryLevel.Fatal, string.Format("Zenvatix:{0} - {1}: {2}", logKey, functionName, message));
        }

        public static void LogInfo(Action<string, LogEntryLevel, string> logger, string logPrefix, string logKey, string functionName, string format, params object[] args)
        {
            string message = string.Format(format, args);
            logger(logPrefix, LogEntryLevel.Info, string.Format("Zenvatix:{0} - {1}: {2}", logKey, functionName, message));
        }

        public static void LogWarning(Action<string, LogEntryLevel, string> logger, string logPrefix, string logKey, string functionName, string format, params object[] args)
        {
            string message = string.Format(format, args);
            logger(logPrefix, LogEntryLevel.Warning, string.Format("Zenvatix:{0} - {1}: {2}", logKey, functionName, message));
        }


    }
}
