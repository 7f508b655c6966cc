/*
 * Keeps copies of attachment files in one folder per conversation under a root directory, which is
 * AppPaths.Attachments unless a root is given. The root is fixed as a full path at construction.
 * CopyForConversation checks the source, sanitizes the conversation id and file name, and copies
 * the file under a name made unique by a UTC timestamp and a short GUID prefix, leaving the source
 * untouched.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class DesktopAttachmentStorageService
    {
        private const string DefaultConversationSegment = "draft";
        private readonly string rootDirectory;

        public DesktopAttachmentStorageService()
            : this(GetDefaultRootDirectory())
        {
        }

        internal DesktopAttachmentStorageService(string rootDirectory)
        {
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                throw new ArgumentException("Attachment store root is required.", "rootDirectory");
            }

            // Resolving here fixes a relative root against the current directory at construction
            // time.
            this.rootDirectory = Path.GetFullPath(rootDirectory);
        }

        public string CopyForConversation(string sourcePath, string conversationId)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException("Attachment source path is required.", "sourcePath");
            }

            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Attachment file was not found.", sourcePath);
            }

            var conversationDirectory = Path.Combine(rootDirectory, SanitizeSegment(conversationId, DefaultConversationSegment));
            Directory.CreateDirectory(conversationDirectory);

            var safeFileName = SanitizeFileName(Path.GetFileName(sourcePath));
            // The stored name is UTC time to the millisecond, then the first 8 hex digits of a
            // GUID, then the sanitized name, as in <timestamp>-1a2b3c4d-part.dwg, so repeated
            // copies of one file sit side by side.
            var storedFileName = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 8)
                + "-" + safeFileName;
            var destinationPath = Path.Combine(conversationDirectory, storedFileName);
            // Overwrite is off, so a name collision throws an IOException instead of replacing an
            // existing copy.
            File.Copy(sourcePath, destinationPath, false);
            return destinationPath;
        }

        private static string GetDefaultRootDirectory()
        {
            return AppPaths.Attachments;
        }

        private static string SanitizeSegment(string value, string fallback)
        {
            var sanitized = SanitizeFileName(value);
            return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
        }

        private static string SanitizeFileName(string value)
        {
            var source = string.IsNullOrWhiteSpace(value) ? "attachment" : value.Trim();
            var invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(source.Length);
            foreach (var @char in source)
            {
                builder.Append(Array.IndexOf(invalidChars, @char) >= 0 ? '_' : @char);
            }

            // Besides replacing invalid characters with underscores, leading and trailing dots are
            // trimmed, so a name made only of dots, such as .., becomes attachment, as does a
            // blank one.
            var sanitized = builder.ToString().Trim().Trim('.');
            return string.IsNullOrWhiteSpace(sanitized) ? "attachment" : sanitized;
        }
    }
}
