/*
 * Appends lines to one log file in the user's temp folder, each tagged with a millisecond
 * timestamp and the process id. One static lock keeps writes from the plugin thread and the pipe
 * worker thread from interleaving. Any failure while writing is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    internal static class AutoCADBridgeDiagnostics
    {
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "velbelix-autocad-bridge.log");
        private static readonly object SyncRoot = new object();

        public static void Write(string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                    " pid=" + Process.GetCurrentProcess().Id +
                    " " + (message ?? string.Empty) +
                    Environment.NewLine;
                lock (SyncRoot)
                {
                    File.AppendAllText(LogPath, line);
                }
            }
            catch
            {
                // Diagnostics must never affect AutoCAD's plugin loading path.
            }
        }

        public static void WriteException(string context, Exception exception)
        {
            // A null context becomes "exception". A non-null exception adds its type name and
            // message, e.g. "plugin Initialize failed: System.InvalidOperationException: ...".
            string message = context ?? "exception";
            if (exception != null)
            {
                message += ": " + exception.GetType().FullName + ": " + exception.Message;
            }

            Write(message);
        }
    }
}
