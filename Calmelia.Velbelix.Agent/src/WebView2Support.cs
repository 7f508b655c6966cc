/*
 * Creates the WebView2 browser environment and installs the WebView2 Runtime when it is missing.
 * WebView2EnvironmentFactory checks for the runtime and installs it through
 * WebView2RuntimeBootstrapper if needed. It retries environment creation once if creation still
 * reports the runtime missing. A valid port in VELBELIX_WEBVIEW2_DEBUG_PORT adds a
 * remote-debugging argument and turns on default context menus. The bootstrapper shares one
 * install task under a lock, downloads the evergreen bootstrapper to the temp folder, runs it
 * silently, retries elevated when elevation is required, and polls the registry until the runtime
 * is registered.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Calmelia.Velbelix.Agent
{
    internal static class WebView2EnvironmentFactory
    {
        internal const string DebugPortEnvironmentVariable = "VELBELIX_WEBVIEW2_DEBUG_PORT";

        internal static async Task<CoreWebView2Environment> CreateAsync(string userDataFolder)
        {
            // Installing first avoids a CreateAsync call that would fail. The catch below still
            // covers the case where this check reports the runtime present but creation disagrees.
            if (!IsRuntimeAvailable())
            {
                await WebView2RuntimeBootstrapper.InstallAsync();
            }

            int debugPort;
            // With no valid debug port the options stay null, so CreateAsync uses its default
            // options.
            CoreWebView2EnvironmentOptions options =
                TryGetDebugPort(out debugPort)
                    ? new CoreWebView2EnvironmentOptions("--remote-debugging-port=" + debugPort)
                    : null;

            CoreWebView2Environment environment;
            try
            {
                environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            }
            catch (Exception exception)
            {
                // Only the runtime-missing error triggers an install; every other failure is
                // rethrown with its original stack trace.
                if (!IsRuntimeMissingException(exception))
                {
                    throw;
                }

                await WebView2RuntimeBootstrapper.InstallAsync();
                // This second attempt is not wrapped, so if it also fails its exception goes to
                // the caller, with no further retry.
                environment =
                    await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            }

            return environment;
        }

        internal static bool IsRuntimeAvailable()
        {
            try
            {
                // A blank version string counts as unavailable, the same as the runtime-missing
                // exception.
                return !string.IsNullOrWhiteSpace(
                    CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (Exception exception)
            {
                if (IsRuntimeMissingException(exception))
                {
                    return false;
                }

                // For any other failure, the error is logged and the registry check decides
                // instead.
                AppLogger.Log("Failed to check WebView2 Runtime availability: " + exception);
                return WebView2RuntimeBootstrapper.IsRuntimeInstalled();
            }
        }

        /// <summary>
        /// Matches on the exception's simple type name only. Any exception class with that name
        /// counts, whatever its namespace, and derived types with other names do not.
        /// </summary>
        private static bool IsRuntimeMissingException(Exception ex)
        {
            return ex != null &&
                string.Equals(
                    ex.GetType().Name,
                    "WebView2RuntimeNotFoundException",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// The port is written even on failure. For "70000" the parse sets port to 70000, but the
        /// range check returns false, so callers must rely only on the return value. " 9222 " is
        /// trimmed and accepted; "0", "abc" and blank are rejected.
        /// </summary>
        internal static bool TryGetDebugPort(out int port)
        {
            port = 0;

            string rawPort =
                Environment.GetEnvironmentVariable(DebugPortEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(rawPort))
            {
                return false;
            }

            return int.TryParse(rawPort.Trim(), out port) &&
                port > 0 &&
                port <= 65535;
        }

        /// <summary>
        /// Default context menus follow the debug setting: they are on exactly when a valid debug
        /// port is configured.
        /// </summary>
        internal static bool ShouldEnableDefaultContextMenus()
        {
            int debugPort;
            return TryGetDebugPort(out debugPort);
        }
    }

    internal static class WebView2RuntimeBootstrapper
    {
        internal const string EvergreenBootstrapperUrl =
            "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        internal const string RuntimeClientId =
            "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// SyncRoot guards installTask, so concurrent callers see and share a single install run.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private const string InstallerArguments = "/silent /install";
        /// <summary>
        /// The installer process gets 10 minutes. Registration is then polled every 500 ms for up
        /// to 30 seconds, about 60 checks.
        /// </summary>
        private const int InstallationTimeoutMilliseconds = 600000;
        private const int RegistrationPollMilliseconds = 500;
        private const int RegistrationWaitMilliseconds = 30000;
        private const int ElevationRequiredErrorCode = 740;
        private const int RestartRequiredExitCode = 3010;
        private static Task installTask;

        internal static bool IsRuntimeInstalled()
        {
            string ignoredVersion;
            return TryGetRuntimeVersion(out ignoredVersion);
        }

        /// <summary>
        /// Searches the current-user hive before the local-machine hive, and within each hive the
        /// native key before the WOW6432Node key. The first path holding a usable pv value wins.
        /// </summary>
        internal static bool TryGetRuntimeVersion(out string version)
        {
            version = string.Empty;
            string[] registryPaths =
                new[]
                {
                    @"Software\Microsoft\EdgeUpdate\Clients\" + RuntimeClientId,
                    @"Software\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + RuntimeClientId
                };

            if (TryGetRuntimeVersionFromHive(Registry.CurrentUser, registryPaths, out version))
            {
                return true;
            }

            return TryGetRuntimeVersionFromHive(Registry.LocalMachine, registryPaths, out version);
        }

        /// <summary>
        /// A running task is returned to every caller. A completed task, faulted or not, is
        /// replaced by a new attempt, so a later call retries after a failed install.
        /// </summary>
        internal static Task InstallAsync()
        {
            lock (SyncRoot)
            {
                if (installTask == null || installTask.IsCompleted)
                {
                    installTask = Task.Run(new Action(InstallRuntime));
                }

                return installTask;
            }
        }

        /// <summary>
        /// Access-denied and IO errors on one path move on to the next path, and a missing key is
        /// skipped as well. Other exception types propagate.
        /// </summary>
        private static bool TryGetRuntimeVersionFromHive(
            RegistryKey hive,
            string[] registryPaths,
            out string version)
        {
            version = string.Empty;
            if (hive == null || registryPaths == null)
            {
                return false;
            }

            for (int index = 0; index < registryPaths.Length; index++)
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(registryPaths[index]))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        // Convert.ToString turns a missing value into an empty string, which
                        // IsInstalledVersion rejects.
                        string candidate = Convert.ToString(key.GetValue("pv"));
                        if (IsInstalledVersion(candidate))
                        {
                            version = candidate.Trim();
                            return true;
                        }
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }

            return false;
        }

        private static bool IsInstalledVersion(string version)
        {
            return !string.IsNullOrWhiteSpace(version) &&
                !string.Equals(version.Trim(), "0.0.0.0", StringComparison.OrdinalIgnoreCase);
        }

        private static void InstallRuntime()
        {
            AppLogger.Log(
                "WebView2 Runtime is unavailable; downloading Microsoft Evergreen Bootstrapper.");
            string installerPath = DownloadBootstrapper();
            try
            {
                int exitCode = RunInstaller(installerPath, false);
                // A failing exit code is forgiven if the runtime appears in the registry within
                // the wait. Exit 0 or 3010 skips that wait and goes straight to the check below.
                // For example, exit 1 with the runtime registered passes here, and the next check
                // returns true on its first poll.
                if (!IsSuccessfulExitCode(exitCode) && !WaitForRuntimeRegistration())
                {
                    throw new InvalidOperationException(
                        "WebView2 Runtime installer exited with code " + exitCode + ".");
                }

                if (!WaitForRuntimeRegistration())
                {
                    throw new InvalidOperationException(
                        "WebView2 Runtime installer finished, but no runtime registration was found.");
                }

                string version;
                AppLogger.Log(
                    "WebView2 Runtime installed: " +
                    (TryGetRuntimeVersion(out version) ? version : "version unknown"));
            }
            finally
            {
                // The downloaded installer is deleted whether installation succeeded, failed or
                // timed out.
                TryDeleteInstaller(installerPath);
            }
        }

        private static string DownloadBootstrapper()
        {
            string directoryPath =
                Path.Combine(Path.GetTempPath(), "velbelixWebView2Runtime");
            Directory.CreateDirectory(directoryPath);

            string installerPath =
                Path.Combine(directoryPath, "MicrosoftEdgeWebview2Setup.exe");
            try
            {
                // Adds TLS 1.2 to the process-wide enabled protocols without removing the others.
                // Where that value is unsupported, the download proceeds with the existing
                // setting.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
            }

            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.UserAgent] =
                    "velbelix.Agent WebView2 Runtime Bootstrapper";
                client.DownloadFile(EvergreenBootstrapperUrl, installerPath);
            }

            return installerPath;
        }

        /// <summary>
        /// Non-elevated runs set UseShellExecute to false and hide the window, while the elevated
        /// run needs UseShellExecute true for the runas verb. Only one elevation retry is made: a
        /// Win32Exception from the elevated run is rethrown.
        /// </summary>
        private static int RunInstaller(string installerPath, bool elevated)
        {
            ProcessStartInfo startInfo =
                new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = InstallerArguments,
                    UseShellExecute = elevated,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

            if (elevated)
            {
                startInfo.Verb = "runas";
            }
            else
            {
                startInfo.CreateNoWindow = true;
            }

            try
            {
                return RunInstallerProcess(startInfo);
            }
            catch (Win32Exception exception)
            {
                if (!elevated &&
                    exception.NativeErrorCode == ElevationRequiredErrorCode)
                {
                    AppLogger.Log(
                        "WebView2 Runtime installer requires elevation; retrying with UAC.");
                    return RunInstaller(installerPath, true);
                }

                throw;
            }
        }

        /// <summary>
        /// A null return from Process.Start is turned into an exception. After 10 minutes the
        /// process is killed, ignoring kill failures such as the process having already exited, and
        /// a TimeoutException is thrown.
        /// </summary>
        private static int RunInstallerProcess(ProcessStartInfo startInfo)
        {
            using (Process process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    throw new InvalidOperationException(
                        "WebView2 Runtime installer could not be started.");
                }

                if (!process.WaitForExit(InstallationTimeoutMilliseconds))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (Win32Exception)
                    {
                    }

                    throw new TimeoutException("WebView2 Runtime installer timed out.");
                }

                return process.ExitCode;
            }
        }

        private static bool IsSuccessfulExitCode(int exitCode)
        {
            return exitCode == 0 || exitCode == RestartRequiredExitCode;
        }

        private static bool WaitForRuntimeRegistration()
        {
            // UtcNow keeps local clock adjustments from stretching or cutting the 30-second
            // window, and the check runs at least once.
            DateTime endTime = DateTime.UtcNow.AddMilliseconds(RegistrationWaitMilliseconds);
            while (DateTime.UtcNow <= endTime)
            {
                if (IsRuntimeInstalled())
                {
                    return true;
                }

                Thread.Sleep(RegistrationPollMilliseconds);
            }

            return false;
        }

        /// <summary>
        /// Delete failures are ignored, so cleanup never hides the installation's own result or
        /// exception.
        /// </summary>
        private static void TryDeleteInstaller(string installerPath)
        {
            if (string.IsNullOrWhiteSpace(installerPath))
            {
                return;
            }

            try
            {
                if (File.Exists(installerPath))
                {
                    File.Delete(installerPath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
