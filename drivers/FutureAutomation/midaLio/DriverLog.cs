using Crestron.SimplSharp;

namespace midaLio
{
    /// <summary>
    /// Logging with the source and method named first; the text is formatted only when arguments come with it.
    /// </summary>
    internal static class DriverLog
    {
        public static void Msg(string source, string method, string fmt, params object[] args)
        {
            CrestronConsole.PrintLine("{0} - {1}: {2}", source, method, Format(fmt, args));
        }

        public static void Error(string source, string method, string fmt, params object[] args)
        {
            ErrorLog.Error("{0} - {1}: {2}", source, method, Format(fmt, args));
        }

        private static string Format(string fmt, object[] args)
        {
            return args.Length > 0 ? string.Format(fmt, args) : fmt;
        }
    }
}
