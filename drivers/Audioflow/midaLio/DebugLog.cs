/*
 * Static helpers that prefix a module and method name onto a formatted message. They write the
 * result to the Crestron error log at notice, warning or error level, or to a supplied writer.
 * Each one escapes braces in the string arguments before formatting.
 */
namespace midaLio
{
    internal static class DebugLog
    {
        /// <summary>
        /// Doubles every brace in the string arguments, changing the caller's array in place, so an
        /// argument "a{b}" becomes "a{{b}}". Arguments that are not strings are left unchanged.
        /// </summary>
        private static object[] EscapeBraces(object[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is string)
                {
                    string text = args[i] as string;
                    args[i] = text.Replace("}", "}}").Replace("{", "{{");
                }
            }
            return args;
        }

        /// <summary>
        /// Does no escaping or formatting at all when enabled is false.
        /// </summary>
        public static void WriteDebugIf(bool enabled, string module, string method, string format, params object[] args)
        {
            if (enabled)
            {
                args = EscapeBraces(args);
                string message = string.Format(format, args);
                Crestron.SimplSharp.ErrorLog.Notice(string.Format("Zenvatix Debug:{0} - {1}: {2}", module, method, message));
            }
        }

        /// <summary>
        /// Unlike the other helpers, this one passes the finished line to writer rather than to
        /// ErrorLog.
        /// </summary>
        public static void WriteDebug(System.Action<string> writer, string module, string method, string format, params object[] args)
        {
            args = EscapeBraces(args);
            string message = string.Format(format, args);
            writer(string.Format("Zenvatix Debug:{0} - {1}: {2}", module, method, message));
        }

        public static void LogError(string module, string method, string format, params object[] args)
        {
            args = EscapeBraces(args);
            string message = string.Format(format, args);
            Crestron.SimplSharp.ErrorLog.Error(string.Format("Zenvatix:{0} - {1}: {2}", module, method, message));
        }

        public static void LogWarning(string module, string method, string format, params object[] args)
        {
            args = EscapeBraces(args);
            string message = string.Format(format, args);
            Crestron.SimplSharp.ErrorLog.Warn(string.Format("Zenvatix:{0} - {1}: {2}", module, method, message));
        }

        public static void LogNotice(string module, string method, string format, params object[] args)
        {
            args = EscapeBraces(args);
            string message = string.Format(format, args);
            Crestron.SimplSharp.ErrorLog.Notice(string.Format("Zenvatix:{0} - {1}: {2}", module, method, message));
        }
    }
}
