using System;
using System.Diagnostics;
using System.IO;

namespace TorleTor
{
    /// <summary>
    /// The library's log. Off until Enable is set; a line is written when its event type is within Level, to the file
    /// Path when one is set, else to the trace listeners.
    /// </summary>
    public static class Logger
    {
        private static readonly object LogLock = new object();

        public static bool Enable { get; set; }
        public static SourceLevels Level { get; set; } = SourceLevels.All;
        public static string Path { get; set; }

        public static void Log(TraceEventType eventType, string message)
        {
            Log("TorleTor", eventType, 0, message);
        }

        public static void Log(string category, TraceEventType eventType, int id, string message)
        {
            if (!Enable || ((int)Level & (int)eventType) == 0)
                return;
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} {3}: {4}", DateTime.Now, category, eventType, id, message);
            lock (LogLock)
            {
                if (string.IsNullOrEmpty(Path))
                    Trace.WriteLine(line);
                else
                    File.AppendAllText(Path, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Device-specific lines (record pointers, replies of one device), kept apart by their category.
        /// </summary>
        public static void LogSpecific(TraceEventType eventType, string message)
        {
            Log("Specific", eventType, 0, message);
        }

        public static void LogIntoFile(TraceEventType eventType, string message)
        {
            Log("File", eventType, 0, message);
        }
    }
}
