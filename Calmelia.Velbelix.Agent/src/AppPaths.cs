/*
 * Central place for the app's per-user folders under local application data. Each directory
 * property creates its folder on every read through Ensure, so callers can write into the returned
 * path directly. The file-path properties create only their containing folder. ConfigurationFile
 * returns a path without creating the file.
 */
using System;
using System.IO;

namespace Calmelia.Velbelix.Agent
{
    internal static class AppPaths
    {
        private static readonly string RootPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Calmelia",
            "velbelix");

        /// <summary>
        /// Reading Root calls Directory.CreateDirectory every time. That call does nothing when the
        /// directory already exists.
        /// </summary>
        public static string Root => Ensure(RootPath);

        public static string Logs => Ensure(Path.Combine(Root, "logs"));

        public static string ChatHistory => Ensure(Path.Combine(Root, "chat-history"));

        public static string Attachments => Ensure(Path.Combine(Root, "attachments"));

        public static string WebView2UserData => Ensure(Path.Combine(Root, "WebView2UserData"));
        public static string Updates => Ensure(Path.Combine(Root, "updates"));
        public static string UpdateEvents => Ensure(Path.Combine(Updates, "events"));

        /// <summary>
        /// The "secure" folder is created when either InstallationIdFile or SecureAuthFile is read.
        /// </summary>
        public static string InstallationIdFile => Path.Combine(Ensure(Path.Combine(Root, "secure")), "installation.id");
        public static string SecureAuthFile => Path.Combine(Ensure(Path.Combine(Root, "secure")), "auth.dat");
        public static string ConfigurationFile => Path.Combine(Root, "velbelix.config.json");

        private static string Ensure(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
