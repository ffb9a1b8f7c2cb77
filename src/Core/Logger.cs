using System.Diagnostics;

namespace App.Chat
{
    /// <summary>The program's logs, written to the trace listeners under their own categories.</summary>
    public static class Logger
    {
        /// <summary>The main log.</summary>
        public static void Debug(string message, string detail = null)
        {
            Trace.WriteLine(detail == null ? message : message + " " + detail, "Debug");
        }

        /// <summary>The profile log.</summary>
        public static void ProfileDebug(string message)
        {
            Trace.WriteLine(message, "Profile");
        }

        public static void LogIdDebug(string message)
        {
            Trace.WriteLine(message, "LogId");
        }

        public static void Err(string message, string file, string method, int line)
        {
            Trace.WriteLine(file + ":" + line + " " + method + " " + message, "Error");
        }
    }
}
