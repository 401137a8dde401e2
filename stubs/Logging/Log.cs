// Stand-in for the host's logger (Rendario.Logging): each entry is written as one line on standard error.
using System;

namespace Rendario.Logging
{
    public enum LogSeverity
    {
        Debug,
        Info,
        Normal,
        Warning,
        Error,
    }

    public static partial class Log
    {
        private static readonly object sync = new object();

        public static void Write(string message, LogSeverity severity)
        {
            Emit(severity.ToString(), null, null, message, null);
        }

        public static void Write(string message, LogSeverity severity, string category)
        {
            Emit(severity.ToString(), category, null, message, null);
        }

        public static void Write(string message, LogSeverity severity, string category, string originator)
        {
            Emit(severity.ToString(), category, originator, message, null);
        }

        public static void WriteException(string message, Exception exception)
        {
            Emit("Error", null, null, message, exception);
        }

        public static void WriteException(string message, string category, string originator, Exception exception)
        {
            Emit("Error", category, originator, message, exception);
        }

        private static void Emit(string severity, string category, string originator, string message, Exception exception)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}]{2}{3} {4}{5}",
                DateTime.Now, severity,
                string.IsNullOrEmpty(category) ? "" : " [" + category + "]",
                string.IsNullOrEmpty(originator) ? "" : " " + originator + ":",
                message,
                exception == null ? "" : " | " + exception.GetType().Name + ": " + exception.Message);
            line = line.Replace("\r", " ").Replace("\n", " ");
            lock (sync)
            {
                Console.Error.WriteLine(line);
            }
        }
    }
}
