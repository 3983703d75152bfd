/*
 * Formats a message, with optional arguments, and writes it to the Crestron error log at notice,
 * warning or error level, prefixed with the caller's source and method names, or hands it to a
 * caller-supplied action. The logging methods share FormatMessage, so a message reads the same at
 * every level. Debug output is written only when the caller passes a true flag.
 */
using System;

namespace midaLio
{
    /// <summary>
    /// Keeps no state, so callers pass the source and method names on every call.
    /// </summary>
    internal static class Logger
    {
        /// <summary>
        /// Arguments are formatted only when given, so text with literal braces and no arguments
        /// passes unchanged.
        /// </summary>
        private static string FormatMessage(string messageString, object[] messageArguments)
        {
            // messageArguments must not be null; params supplies an empty array when the caller
            // gives no extra arguments.
            if (messageArguments.Length == 0)
            {
                return messageString;
            }
            else
            {
                // Throws FormatException if the placeholders do not match the arguments.
                return string.Format(messageString, messageArguments);
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////
        //// Debug

        public static void LogToAction(Action<string> action, string className, string methodName, string messageString, params object[] messageArguments)
        {
            // A FormatException from FormatMessage propagates before the action runs, so the
            // action only ever receives finished text.
            string message = FormatMessage(messageString, messageArguments);
            // The prefix matches LogDebug so that both outputs read the same.
            action($"Zenvatix Debug:{className} - {methodName}: {message}");
        }

        public static void LogDebug(bool isDebug, string className, string methodName, string messageString, params object[] messageArguments)
        {
            // Formatting is skipped when debug is off, so a disabled call costs only the check.
            if (isDebug)
            {
                string message = FormatMessage(messageString, messageArguments);
                // Written at notice level, the same level LogNotice uses; the "Debug" prefix tells
                // them apart. Example: LogDebug(true, "Proto", "Send", "Cmd {0}", "X") logs
                // "Zenvatix Debug:Proto - Send: Cmd X".
                Crestron.SimplSharp.ErrorLog.Notice($"Zenvatix Debug:{className} - {methodName}: {message}");
            }
        }

        ////////////////////////////////////////////////////////////////////////////////////////
        //// Errors

        public static void LogError(string sourceCodeFile, string methodName, string messageString, params object[] messageArguments)
        {
            string message = FormatMessage(messageString, messageArguments);
            // Example: LogError("TurtleAvProtocol", "DataHandler", "Failed") logs
            // "Zenvatix:TurtleAvProtocol - DataHandler: Failed" at error level.
            Crestron.SimplSharp.ErrorLog.Error($"Zenvatix:{sourceCodeFile} - {methodName}: {message}");
        }

        ////////////////////////////////////////////////////////////////////////////////////////
        //// Warnings

        public static void LogWarning(string sourceCodeFile, string methodName, string messageString, params object[] messageArguments)
        {
            string message = FormatMessage(messageString, messageArguments);
            // Same layout as LogError, written at warning level.
            Crestron.SimplSharp.ErrorLog.Warn($"Zenvatix:{sourceCodeFile} - {methodName}: {message}");
        }

        ////////////////////////////////////////////////////////////////////////////////////////
        //// Notices

        public static void LogNotice(string sourceCodeFile, string methodName, string messageString, params object[] messageArguments)
        {
            string message = FormatMessage(messageString, messageArguments);
            // Same layout at notice level; unlike LogDebug, no flag gates it.
            Crestron.SimplSharp.ErrorLog.Notice($"Zenvatix:{sourceCodeFile} - {methodName}: {message}");
        }

        ////////////////////////////////////////////////////////////////////////////////////////
        //// Info

        public static void LogInfo(string sourceCodeFile, string methodName, string messageString, params object[] messageArguments)
        {
        }
    }
}
