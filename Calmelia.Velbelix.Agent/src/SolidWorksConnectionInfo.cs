/*
 * Gathers the facts about a SolidWorks connection and turns them into text for display.
 * ToDisplayText writes one labelled line per field in a fixed order. It uses SourceToDisplayText
 * for the opening line and EmptyToDash for each string field.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksConnectionInfo
    {
        public SolidWorksConnectionSource Source { get; set; }

        public bool ClearedStaleCachedInstance { get; set; }

        public int ProcessId { get; set; }

        public int RunningProcessCount { get; set; }

        /// <summary>
        /// Kept as one string rather than a list, so it is printed as given.
        /// </summary>
        public string RunningProcessIds { get; set; }

        public bool StartupCompleted { get; set; }

        public string RevisionNumber { get; set; }

        public string BaseVersion { get; set; }

        public string CurrentVersion { get; set; }

        public string HotFixes { get; set; }

        public int LatestSupportedFileVersion { get; set; }

        public string ExecutablePath { get; set; }

        public string ActiveDocumentTitle { get; set; }

        public string ToDisplayText()
        {
            var lines = new List<string>();
            lines.Add(SourceToDisplayText(Source));
            // The stale-session line is added only when the flag is true, so the text has one more
            // line in that case than otherwise.
            if (ClearedStaleCachedInstance)
            {
                lines.Add("Previous cached SolidWorks COM session was stale and was discarded.");
            }

            // Integer and boolean fields are appended directly, so an unset value prints as "0" or
            // "False" rather than a dash; only string fields go through EmptyToDash.
            lines.Add("Process ID: " + ProcessId);
            lines.Add("Running SolidWorks process count: " + RunningProcessCount);
            lines.Add("Running SolidWorks process IDs: " + EmptyToDash(RunningProcessIds));
            lines.Add("Revision: " + EmptyToDash(RevisionNumber));
            lines.Add("Base version: " + EmptyToDash(BaseVersion));
            lines.Add("Current version: " + EmptyToDash(CurrentVersion));
            lines.Add("Hotfixes: " + EmptyToDash(HotFixes));
            lines.Add("Latest supported file version: " + LatestSupportedFileVersion);
            lines.Add("Startup completed: " + StartupCompleted);
            lines.Add("Executable path: " + EmptyToDash(ExecutablePath));
            lines.Add("Active document: " + EmptyToDash(ActiveDocumentTitle));
            // Lines are joined with the platform newline, and no trailing newline is added.
            return string.Join(System.Environment.NewLine, lines.ToArray());
        }

        private static string SourceToDisplayText(SolidWorksConnectionSource source)
        {
            switch (source)
            {
                case SolidWorksConnectionSource.ReusedCachedInstance:
                    return "Reused cached SolidWorks session.";
                case SolidWorksConnectionSource.AttachedToRunningInstance:
                    return "Attached to running SolidWorks instance.";
                case SolidWorksConnectionSource.StartedNewInstance:
                    return "Started a new SolidWorks instance.";
                // Any source value not matched above falls back to this generic message.
                default:
                    return "SolidWorks session is ready.";
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only strings all become "-", so a HotFixes value of "  "
        /// prints as "Hotfixes: -".
        /// </summary>
        private static string EmptyToDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }
}
