using System.Diagnostics;

namespace ElleLix.Diagnostics
{
    /// <summary>
    /// Writes the library's log messages through System.Diagnostics.Trace, with the level as the category,
    /// so that a program (or a test) can listen with a TraceListener.
    /// </summary>
    public static class Logger
    {
        public static void LogEntryExit(string message)
        {
            Trace.WriteLine(message, "EntryExit");
        }

        public static void LogTrace(string message)
        {
            Trace.WriteLine(message, "Trace");
        }

        public static void LogInfo(string message)
        {
            Trace.WriteLine(message, "Info");
        }

        public static void LogWarning(string message)
        {
            Trace.WriteLine(message, "Warning");
        }

        public static void LogError(string message)
        {
            Trace.WriteLine(message, "Error");
        }
    }
}
