/*
 * Lists either the filesystem roots or a single level of one directory as plain text for the
 * agent, and never opens a file. Execute settles the entry limit first. With no path it hands off
 * to FormatFileSystemRoots; with a path it resolves the path and calls FormatDirectoryListing. The
 * listing filters out hidden entries, sorts what remains with CompareFileSystemEntries, and
 * renders each entry through IsDirectory and FormatAttributes. Nothing is kept between calls, so
 * every result is built from the live filesystem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// A read-only tool: it only enumerates metadata, through DriveInfo and DirectoryInfo.
    /// </summary>
    internal sealed class BrowseFileSystemTool : SolidWorksTool
    {
        /// <summary>
        /// Used when maxEntries is missing, zero or negative.
        /// </summary>
        private const int DefaultDirectoryMaxEntries = 200;
        /// <summary>
        /// Upper bound on maxEntries: a request for 1000 is cut to 500.
        /// </summary>
        private const int MaximumDirectoryMaxEntries = 500;

        public override string Name { get { return "browse_file_system"; } }

        public override string Description
        {
            get
            {
                return "Browse the local filesystem without reading file contents. Omit directoryPath to list available roots; provide directoryPath to list one directory level with names, types, sizes, timestamps, and attributes. Relative paths resolve against the current working directory.";
            }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "directoryPath", ToolSchema.String("Optional full or relative local directory path to browse. Leave empty to list filesystem roots.") },
                    { "maxEntries", ToolSchema.Number("Optional maximum directory entries to return. Defaults to 200 and is capped at 500.", 0) },
                    { "includeHidden", ToolSchema.Boolean("Optional. True includes hidden files and directories. Defaults to false.") }
                });
            }
        }

        public BrowseFileSystemTool(ISolidWorksController controller) : base(controller) { }

        /// <summary>
        /// Throws instead of returning text when the path names a file or a missing directory.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            string directoryPath = ToolParameterReader.GetString(parameters, "directoryPath", null);
            int maxEntries = ToolParameterReader.GetInteger(parameters, "maxEntries", DefaultDirectoryMaxEntries);
            // A zero or negative limit falls back to the default rather than listing nothing, so
            // -5 becomes 200.
            if (maxEntries <= 0)
            {
                maxEntries = DefaultDirectoryMaxEntries;
            }
            maxEntries = Math.Min(maxEntries, MaximumDirectoryMaxEntries);

            // Null, empty and whitespace-only paths all mean the roots view, which ignores
            // maxEntries and includeHidden.
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return AgentResult.Continue(FormatFileSystemRoots());
            }

            bool includeHidden = ToolParameterReader.GetBoolean(parameters, "includeHidden", false);
            // Environment variables are expanded before GetFullPath, so a path like %TEMP%\x
            // becomes absolute, and a relative path is resolved against the process's current
            // directory.
            string fullPath = System.IO.Path.GetFullPath(Environment.ExpandEnvironmentVariables(directoryPath));
            // The file check runs before the directory check, so a path to an existing file gets
            // an ArgumentException instead of DirectoryNotFoundException.
            if (System.IO.File.Exists(fullPath))
            {
                throw new ArgumentException("directoryPath points to a file.");
            }
            if (!System.IO.Directory.Exists(fullPath))
            {
                throw new System.IO.DirectoryNotFoundException("Directory was not found: " + fullPath);
            }

            return AgentResult.Continue(FormatDirectoryListing(fullPath, maxEntries, includeHidden));
        }

        private static string FormatFileSystemRoots()
        {
            var lines = new List<string>();
            lines.Add("File system roots:");
            lines.Add("Current directory: " + Environment.CurrentDirectory);

            // Reading the label or sizes of a drive that is not ready raises an IOException, which
            // is why such drives get a shorter line below.
            System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            if (drives.Length == 0)
            {
                lines.Add("  (none)");
                return string.Join(Environment.NewLine, lines.ToArray());
            }

            foreach (System.IO.DriveInfo drive in drives)
            {
                if (!drive.IsReady)
                {
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "  [R] {0} | type={1} | not ready", drive.Name, drive.DriveType));
                    continue;
                }

                lines.Add(string.Format(CultureInfo.InvariantCulture, "  [R] {0} | type={1} | label={2} | totalBytes={3} | availableBytes={4}", drive.Name, drive.DriveType, EmptyToDash(drive.VolumeLabel), drive.TotalSize, drive.AvailableFreeSpace));
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Entries counts what passed the hidden filter, while Listed counts what was printed. With
        /// 350 visible entries and maxEntries 200, the output reads "Entries: 350" and "Listed: 200
        /// (truncated)".
        /// </summary>
        private static string FormatDirectoryListing(string fullPath, int maxEntries, bool includeHidden)
        {
            System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(fullPath);
            List<System.IO.FileSystemInfo> entries = new List<System.IO.FileSystemInfo>();
            // Enumerates the whole directory before filtering and truncating, so the cost grows
            // with the directory's size, not with maxEntries.
            System.IO.FileSystemInfo[] allEntries = directoryInfo.GetFileSystemInfos();
            for (int i = 0; i < allEntries.Length; i++)
            {
                if (includeHidden || !IsHidden(allEntries[i]))
                {
                    entries.Add(allEntries[i]);
                }
            }

            // Sorting happens before truncation, so the first maxEntries entries in sorted order
            // are kept, with directories first.
            entries.Sort(CompareFileSystemEntries);
            int listed = Math.Min(entries.Count, maxEntries);
            List<string> lines = new List<string>();
            lines.Add("Directory: " + directoryInfo.FullName);
            // A root directory has no parent, so its Parent line is left blank.
            lines.Add("Parent: " + (directoryInfo.Parent == null ? string.Empty : directoryInfo.Parent.FullName));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Entries: {0}", entries.Count));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "Listed: {0}{1}", listed, entries.Count > listed ? " (truncated)" : string.Empty));
            lines.Add("Include hidden: " + includeHidden.ToString(CultureInfo.InvariantCulture));
            lines.Add("Items:");

            // Also reached when every entry was hidden and filtered out.
            if (listed == 0)
            {
                lines.Add("  (none)");
                return string.Join(Environment.NewLine, lines.ToArray());
            }

            for (int i = 0; i < listed; i++)
            {
                System.IO.FileSystemInfo entry = entries[i];
                bool isDirectory = IsDirectory(entry);
                // The cast relies on each entry that lacks the Directory attribute being a
                // FileInfo from GetFileSystemInfos.
                string size = isDirectory ? "-" : ((System.IO.FileInfo)entry).Length.ToString(CultureInfo.InvariantCulture);
                // LastWriteTime is local time, printed with an invariant-culture pattern so the
                // output does not depend on the machine's culture.
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  {0} {1} | sizeBytes={2} | modified={3:yyyy-MM-dd HH:mm:ss} | attributes={4}", isDirectory ? "[D]" : "[F]", entry.Name, size, entry.LastWriteTime, FormatAttributes(entry.Attributes)));
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Comparison for List.Sort: any directory comes before any file, and within each group
        /// names compare ordinally without case, so "b" (dir) &lt; "A.txt" &lt; "c.txt".
        /// </summary>
        private static int CompareFileSystemEntries(System.IO.FileSystemInfo left, System.IO.FileSystemInfo right)
        {
            bool leftDirectory = IsDirectory(left);
            bool rightDirectory = IsDirectory(right);
            if (leftDirectory != rightDirectory)
            {
                return leftDirectory ? -1 : 1;
            }

            return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDirectory(System.IO.FileSystemInfo entry)
        {
            return (entry.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory;
        }

        private static bool IsHidden(System.IO.FileSystemInfo entry)
        {
            return (entry.Attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden;
        }

        /// <summary>
        /// Names only six flags, in a fixed order. Hidden|System|Directory gives
        /// "Directory,Hidden,System", and an entry carrying none of the six, such as a plain file
        /// with only NotContentIndexed, prints "Normal".
        /// </summary>
        private static string FormatAttributes(System.IO.FileAttributes attributes)
        {
            List<string> parts = new List<string>();
            if ((attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory) parts.Add("Directory");
            if ((attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly) parts.Add("ReadOnly");
            if ((attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden) parts.Add("Hidden");
            if ((attributes & System.IO.FileAttributes.System) == System.IO.FileAttributes.System) parts.Add("System");
            if ((attributes & System.IO.FileAttributes.ReparsePoint) == System.IO.FileAttributes.ReparsePoint) parts.Add("ReparsePoint");
            if ((attributes & System.IO.FileAttributes.Archive) == System.IO.FileAttributes.Archive) parts.Add("Archive");
            return parts.Count == 0 ? "Normal" : string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Null, empty or blank drive labels print as "-", so the column is never empty.
        /// </summary>
        private static string EmptyToDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }
}
