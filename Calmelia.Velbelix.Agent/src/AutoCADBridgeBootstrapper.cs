/*
 * Prepares the AutoCAD side of the agent in two steps. First it copies a bridge bundle folder into
 * the machine-wide ApplicationPlugins folder unless one is already there. Then it uses COM
 * automation to find or start AutoCAD and send it the XLSWSTART command. EnsureBridgeReady runs
 * both steps in that order and joins their messages into one status string; failures are logged
 * and reported as text rather than thrown. Source lookup, target lookup and startup are held as
 * delegates, so the internal constructor can replace them while the copy and message logic stays
 * the same.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AutoCADBridgeBootstrapper : IAutoCADBridgeBootstrapper
    {
        /// <summary>
        /// This folder name is used both when searching for the source bundle and when building the
        /// installed location.
        /// </summary>
        private const string BundleDirectoryName = "Calmelia.Velbelix.AutoCAD.Bridge.bundle";
        /// <summary>
        /// When this environment variable names an existing directory, that directory is used as
        /// the source bundle and the search is skipped.
        /// </summary>
        private const string BundlePathEnvironmentName = "VELBELIX_AUTOCAD_BUNDLE_PATH";
        private const string AutoCADProgId = "AutoCAD.Application";
        /// <summary>
        /// The "_." prefix is AutoCAD's form for the global, non-redefined command name. The
        /// trailing space acts as Enter, so the command runs once it is sent.
        /// </summary>
        private const string StartBridgeCommand = "_.XLSWSTART ";
        private readonly Func<string> sourceBundlePathResolver;
        private readonly Func<string> targetBundlePathResolver;
        private readonly Func<string> bridgeStarter;

        public AutoCADBridgeBootstrapper()
            : this(FindSourceBundlePath, GetInstalledBundlePath, TrySendStartCommand)
        {
        }

        /// <summary>
        /// A null delegate falls back to the matching default static implementation, so passing
        /// null keeps the normal behaviour for that step.
        /// </summary>
        internal AutoCADBridgeBootstrapper(
            Func<string> sourceBundlePathResolver,
            Func<string> targetBundlePathResolver,
            Func<string> bridgeStarter)
        {
            this.sourceBundlePathResolver = sourceBundlePathResolver ?? FindSourceBundlePath;
            this.targetBundlePathResolver = targetBundlePathResolver ?? GetInstalledBundlePath;
            this.bridgeStarter = bridgeStarter ?? TrySendStartCommand;
        }

        /// <summary>
        /// Both steps always run, even when installation fails, because each returns a message
        /// instead of throwing. The start is attempted only after the install attempt.
        /// </summary>
        public string EnsureBridgeReady()
        {
            var messages = new List<string>
            {
                TryInstallBundle(),
                TryStartBridge()
            };
            return JoinMessages(messages);
        }

        /// <summary>
        /// Returns without copying when the target already holds both marker files. Otherwise the
        /// whole source folder is copied over the target, overwriting files with the same name. Any
        /// exception becomes a logged failure message.
        /// </summary>
        private string TryInstallBundle()
        {
            try
            {
                var targetPath = targetBundlePathResolver();
                if (IsBundleInstalled(targetPath))
                {
                    return "AutoCAD bridge bundle is installed at " + targetPath + ".";
                }

                var sourcePath = sourceBundlePathResolver();
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    return "AutoCAD bridge bundle was not found in the app package.";
                }

                // If the target exists but lacks either marker file, the copy runs over it anyway.
                var copyResult = CopyDirectory(sourcePath, targetPath);
                if (copyResult.LockedFileSkipCount > 0)
                {
                    // Files are skipped only when they already exist at the target, which is why
                    // this message reports the bundle as already installed.
                    return "AutoCAD bridge bundle already installed at " + targetPath + "; skipped " + copyResult.LockedFileSkipCount.ToString() + " locked installed file(s).";
                }

                return "AutoCAD bridge bundle installed to " + targetPath + ".";
            }
            catch (Exception ex)
            {
                AppLogger.Log("AutoCAD bridge bundle install failed: " + ex);
                return "AutoCAD bridge bundle install failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The default starter catches its own errors. This catch covers a substituted starter that
        /// throws.
        /// </summary>
        private string TryStartBridge()
        {
            try
            {
                return bridgeStarter();
            }
            catch (Exception ex)
            {
                AppLogger.Log("AutoCAD bridge start command failed: " + ex);
                return "AutoCAD automatic bridge startup failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs four steps in order: get or start AutoCAD, make it visible, get or create a
        /// drawing, then send the command. A drawing is needed because SendCommand is called on a
        /// document object. Exceptions from creating the instance or from the late-bound calls are
        /// caught and returned as a failure message.
        /// </summary>
        private static string TrySendStartCommand()
        {
            try
            {
                bool startedAutoCAD;
                var application = GetOrStartAutoCADApplication(out startedAutoCAD);
                if (application == null)
                {
                    return "AutoCAD COM automation is unavailable.";
                }

                // A failure to set Visible is swallowed by TrySetProperty, and startup continues.
                TrySetProperty(application, "Visible", true);
                var document = GetActiveDocumentOrCreate(application);
                if (document == null)
                {
                    return "AutoCAD is open, but no active drawing is available for XLSWSTART.";
                }

                InvokeMethod(document, "SendCommand", StartBridgeCommand);
                // The out flag lets the message tell launching a new AutoCAD apart from reusing a
                // running one.
                return startedAutoCAD
                    ? "AutoCAD was started and XLSWSTART was sent."
                    : "XLSWSTART was sent to running AutoCAD.";
            }
            catch (Exception ex)
            {
                AppLogger.Log("AutoCAD bridge start command failed: " + ex);
                return "AutoCAD automatic bridge startup failed: " + ex.Message;
            }
        }

        /// <summary>
        /// First tries to attach to a running instance. A COMException from GetActiveObject means
        /// none is registered, so the method falls through to creating one. Null is returned when
        /// the ProgID is not registered on the machine. startedAutoCAD is true only on the creation
        /// path.
        /// </summary>
        private static object GetOrStartAutoCADApplication(out bool startedAutoCAD)
        {
            startedAutoCAD = false;
            try
            {
                return Marshal.GetActiveObject(AutoCADProgId);
            }
            catch (COMException)
            {
            }

            var type = Type.GetTypeFromProgID(AutoCADProgId);
            if (type == null)
            {
                return null;
            }

            startedAutoCAD = true;
            return Activator.CreateInstance(type);
        }

        /// <summary>
        /// Uses ActiveDocument when one exists, otherwise calls Documents.Add. A failed property
        /// read yields null, and the caller reports no active drawing. An exception from Add
        /// propagates to TrySendStartCommand.
        /// </summary>
        private static object GetActiveDocumentOrCreate(object application)
        {
            var document = TryGetProperty(application, "ActiveDocument");
            if (document != null)
            {
                return document;
            }

            var documents = TryGetProperty(application, "Documents");
            if (documents == null)
            {
                return null;
            }

            return InvokeMethod(documents, "Add");
        }

        /// <summary>
        /// Checks the environment override first, then the candidates under the base directory,
        /// then those under the current directory. A candidate must contain PackageContents.xml,
        /// but the override only has to exist. Directory.Exists returns false for null, so an unset
        /// variable falls through to the search. An empty result is reported by TryInstallBundle as
        /// the bundle not being found.
        /// </summary>
        private static string FindSourceBundlePath()
        {
            var overridePath = Environment.GetEnvironmentVariable(BundlePathEnvironmentName);
            if (Directory.Exists(overridePath))
            {
                return Path.GetFullPath(overridePath);
            }

            var candidates = new List<string>();
            AddBundleCandidates(candidates, AppDomain.CurrentDomain.BaseDirectory);
            AddBundleCandidates(candidates, Environment.CurrentDirectory);

            for (var index = 0; index < candidates.Count; index++)
            {
                var candidate = candidates[index];
                if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, "PackageContents.xml")))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Walks up from rootPath over at most six levels, the root and five ancestors, adding
        /// three candidate folders per level, nearest first. From C:\app\bin it adds the bundle
        /// folder directly under bin, under bin\dist and under bin\AutoCAD\plugin\dist, then the
        /// same three under C:\app. The walk stops early at the drive root, where Parent is null. A
        /// path that DirectoryInfo rejects adds nothing.
        /// </summary>
        private static void AddBundleCandidates(List<string> candidates, string rootPath)
        {
            if (candidates == null || string.IsNullOrWhiteSpace(rootPath))
            {
                return;
            }

            DirectoryInfo current;
            try
            {
                current = new DirectoryInfo(rootPath);
            }
            catch
            {
                return;
            }

            for (var depth = 0; current != null && depth < 6; depth++)
            {
                candidates.Add(Path.Combine(current.FullName, BundleDirectoryName));
                candidates.Add(Path.Combine(current.FullName, "dist", BundleDirectoryName));
                candidates.Add(Path.Combine(current.FullName, "AutoCAD", "plugin", "dist", BundleDirectoryName));
                current = current.Parent;
            }
        }

        /// <summary>
        /// Points at the Autodesk ApplicationPlugins folder under common application data, the
        /// machine-wide location AutoCAD's autoloader scans for bundles.
        /// </summary>
        private static string GetInstalledBundlePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Autodesk",
                "ApplicationPlugins",
                BundleDirectoryName);
        }

        /// <summary>
        /// Both the manifest and the bridge DLL under Contents must exist. If either is missing, a
        /// copy is triggered.
        /// </summary>
        private static bool IsBundleInstalled(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                   File.Exists(Path.Combine(path, "PackageContents.xml")) &&
                   File.Exists(Path.Combine(path, "Contents", "Calmelia.Velbelix.AutoCAD.Bridge.dll"));
        }

        /// <summary>
        /// Creates the directory tree first, then copies every file with overwrite. Relative paths
        /// come from cutting the source prefix off each path. For a source of C:\src\B, the file
        /// C:\src\B\Contents\x.dll maps to Contents\x.dll under the target. This depends on the
        /// enumerated paths starting with sourcePath exactly as given, which holds for the full
        /// path FindSourceBundlePath returns.
        /// </summary>
        private static CopyDirectoryResult CopyDirectory(string sourcePath, string targetPath)
        {
            Directory.CreateDirectory(targetPath);
            var result = new CopyDirectoryResult();
            foreach (var dir in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                var relativeDir = dir.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(targetPath, relativeDir));
            }

            foreach (var file in Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories))
            {
                var relativeFile = file.Substring(sourcePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var target = Path.Combine(targetPath, relativeFile);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                try
                {
                    File.Copy(file, target, true);
                }
                catch (IOException ex)
                {
                    // Only an IOException for a target file that already exists and is a sharing
                    // or lock violation is counted and skipped. Any other failure is rethrown,
                    // ending the install, and TryInstallBundle reports it.
                    if (File.Exists(target) && IsSharingOrLockViolation(ex))
                    {
                        result.LockedFileSkipCount++;
                        continue;
                    }

                    throw;
                }
            }

            return result;
        }

        private static bool IsSharingOrLockViolation(IOException ex)
        {
            // When an HRESULT wraps a Win32 error, that error code sits in the low 16 bits. This
            // compares it with the two codes the method treats as sharing and lock violations.
            var win32Error = Marshal.GetHRForException(ex) & 0xFFFF;
            return win32Error == 32 || win32Error == 33;
        }

        /// <summary>
        /// Late-bound property read. Any failure, such as a missing property, and a null target
        /// both yield null.
        /// </summary>
        private static object TryGetProperty(object target, string propertyName)
        {
            try
            {
                return target?.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.GetProperty,
                    null,
                    target,
                    null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Late-bound property write that swallows every failure and does nothing for a null
        /// target.
        /// </summary>
        private static void TrySetProperty(object target, string propertyName, object value)
        {
            try
            {
                target?.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.SetProperty,
                    null,
                    target,
                    new[] { value });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the property helpers, exceptions reach the caller. A null target returns null
        /// without invoking anything.
        /// </summary>
        private static object InvokeMethod(object target, string methodName, params object[] arguments)
        {
            return target?.GetType().InvokeMember(
                methodName,
                BindingFlags.InvokeMethod,
                null,
                target,
                arguments);
        }

        /// <summary>
        /// Drops null or blank messages and joins the rest with single spaces. If nothing remains,
        /// a generic "attempted" message is returned.
        /// </summary>
        private static string JoinMessages(List<string> messages)
        {
            var filtered = new List<string>();
            for (var index = 0; index < messages.Count; index++)
            {
                if (!string.IsNullOrWhiteSpace(messages[index]))
                {
                    filtered.Add(messages[index]);
                }
            }

            return filtered.Count == 0
                ? "AutoCAD bridge startup was attempted."
                : string.Join(" ", filtered.ToArray());
        }

        private sealed class CopyDirectoryResult
        {
            public int LockedFileSkipCount { get; set; }
        }
    }
}
