/*
 * Appends timestamped lines to one log file per run under AppPaths.Logs. Log writes nothing until
 * Configure has set the file path. A lock serialises appends from concurrent callers.
 */
using System;
using System.IO;

namespace Calmelia.Velbelix.Agent
{
    internal static class AppLogger
    {
        private static readonly object SyncRoot = new object();
        private static string logFilePath;

        public static void Configure()
        {
            string logDir = AppPaths.Logs;
            Directory.CreateDirectory(logDir);

            // The file name comes from the local start time to the second, so two runs started in
            // the same second share one file.
            logFilePath = Path.Combine(logDir, $"{DateTime.Now:yyyyMMdd-HHmmss}.log");
            Log($"Log file: {logFilePath}");
        }

        public static void Log(string message)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            lock (SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(logFilePath))
                {
                    File.AppendAllText(logFilePath, line + Environment.NewLine);
                }
            }
        }
    }
}
