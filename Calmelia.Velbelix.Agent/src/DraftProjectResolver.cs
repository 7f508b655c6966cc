/*
 * Chooses the directory a draft project lives in. The preferred path is used when, trimmed and
 * expanded to a full path, it names an existing directory. Otherwise the chat history store's
 * conversation project directory is used, and it is created first if needed.
 */
using System;
using System.IO;

namespace Calmelia.Velbelix.Agent
{
    internal static class DraftProjectResolver
    {
        public static string Resolve(string preferredProjectPath)
        {
            string normalizedPreferredPath = NormalizePath(preferredProjectPath);
            if (!string.IsNullOrWhiteSpace(normalizedPreferredPath) && Directory.Exists(normalizedPreferredPath))
            {
                return normalizedPreferredPath;
            }

            string fallbackPath = JsonlChatHistoryStore.GetConversationProjectDirectory();
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(fallbackPath);
            return fallbackPath;
        }

        /// <summary>
        /// A path that GetFullPath rejects is returned only trimmed. Directory.Exists then reports
        /// false for it, so Resolve falls back.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            string trimmedPath = path.Trim();
            try
            {
                return Path.GetFullPath(trimmedPath);
            }
            catch (ArgumentException)
            {
                return trimmedPath;
            }
            catch (NotSupportedException)
            {
                return trimmedPath;
            }
            catch (PathTooLongException)
            {
                return trimmedPath;
            }
        }
    }
}
