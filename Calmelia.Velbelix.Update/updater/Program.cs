/*
 * Applies an update plan from outside the running agent. It reads the plan JSON named by --plan,
 * waits for the process named by --parent to exit, checks both packages again, runs the target
 * installer and relaunches the agent to confirm it reports healthy. If the installer's exit code
 * is nonzero or the health handshake does not match, it marks the plan as rollback-attempted,
 * saves it to the same file, runs the rollback installer and starts the agent plainly. Log needs
 * logPath, so nothing is logged until the plan has been read; earlier failures go to standard
 * error. Exit code 0 means the update held; 1 means refused, rolled back or failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Update
{
    /// <summary>
    /// The separate updater that UpdateManager starts with "--plan PATH --parent PID". It waits for the
    /// agent to exit, installs the target package, relaunches the agent for its health handshake and
    /// installs the rollback package when the new version does not report healthy.
    /// </summary>
    internal static class Program
    {
        private const string InstallerArguments = "/VERYSILENT /NORESTART";
        /// <summary>
        /// Upper bound for IsHealthy's wait on the result file; the agent exiting earlier ends the
        /// wait sooner.
        /// </summary>
        private static readonly TimeSpan HealthTimeout = TimeSpan.FromMinutes(3);
        /// <summary>
        /// The raised limit keeps the serializer from refusing large plan or result files.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static string logPath;

        private static int Main(string[] args)
        {
            // A missing --plan gives an empty string, so ReadAllText throws and the plan is
            // refused below.
            string planPath = GetArgument(args, "--plan");
            UpdateInstallationPlan plan;
            try
            {
                plan = Serializer.Deserialize<UpdateInstallationPlan>(File.ReadAllText(planPath));
                if (plan == null || string.IsNullOrWhiteSpace(plan.LogPath)) throw new InvalidDataException("更新计划无效。");
            }
            catch (Exception ex)
            {
                // Standard error, because no log path is known yet.
                Console.Error.WriteLine("Update plan refused: " + ex.Message);
                return 1;
            }
            logPath = plan.LogPath;
            try
            {
                WaitForParent(GetArgument(args, "--parent"));
                // Program.cs of the agent refuses a normal start while this mutex exists.
                using (new Mutex(true, "Local\\Calmelia.Velbelix.Update.Install"))
                {
                    // The packages are checked again here, against the same updates folder that
                    // UpdateManager downloaded them into; both must pass before anything runs.
                    string updatesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calmelia", "velbelix", "updates");
                    // Both packages must pass before the target installs, so a rollback that could
                    // not run is found before the current version is replaced.
                    foreach (var package in new[] { plan.Target, plan.Rollback })
                    {
                        var check = UpdateSecurity.ValidatePackage(package, updatesRoot);
                        if (!check.Success)
                        {
                            Log("Update refused: " + (package == plan.Target ? "target" : "rollback") + " package failed verification (" + check.Code + "): " + check.Message);
                            return 1;
                        }
                    }
                    Log("Installing " + plan.Target.Version + ".");
                    int exitCode = RunInstaller(plan.Target);
                    // Short-circuit: IsHealthy runs only when the installer returned 0.
                    if (exitCode == 0 && IsHealthy(plan))
                    {
                        Log("Update to " + plan.ExpectedVersion + " completed.");
                        return 0;
                    }
                    Log("Version " + plan.ExpectedVersion + " is not healthy (installer exit code " + exitCode + "); rolling back to " + plan.Rollback.Version + ".");
                    plan.RollbackAttempted = true;
                    // The flag reaches the plan file before the rollback installer runs, so the
                    // file records the attempt even if that installer never returns.
                    File.WriteAllText(planPath, Serializer.Serialize(plan));
                    // The rollback's exit code is only logged; the agent is started either way,
                    // without the health arguments.
                    Log("Rollback installer exited with code " + RunInstaller(plan.Rollback) + ".");
                    Process.Start(new ProcessStartInfo(plan.AgentExePath) { UseShellExecute = false });
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Failures after the log path is known end here; the mutex is released as the
                // using block unwinds.
                Log("Update failed: " + ex.Message);
                return 1;
            }
        }

        private static void WaitForParent(string parent)
        {
            int id;
            // An empty or non-numeric --parent skips the wait.
            if (!int.TryParse(parent, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return;
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as already exited.
                using (var process = Process.GetProcessById(id)) process.WaitForExit();
            }
            catch (ArgumentException)
            {
                // The parent has already exited.
            }
        }

        private static int RunInstaller(UpdatePackageDescriptor package)
        {
            using (var process = Process.Start(new ProcessStartInfo(package.LocalPath, InstallerArguments) { UseShellExecute = false }))
            {
                // No time limit: a hung installer blocks the updater.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Relaunches the agent with the health arguments and reads the result it writes: the token,
        /// the version and "healthy" must all match. No result before the agent exits or the timeout is unhealthy.
        /// </summary>
        private static bool IsHealthy(UpdateInstallationPlan plan)
        {
            try
            {
                // Removing an earlier result means only a file written by this launch can pass the
                // checks below.
                File.Delete(plan.HealthResultPath);
                var arguments = "--post-update-token " + plan.HealthToken + " --post-update-result \"" + plan.HealthResultPath + "\" --post-update-expected " + plan.ExpectedVersion;
                using (var agent = Process.Start(new ProcessStartInfo(plan.AgentExePath, arguments) { UseShellExecute = false }))
                {
                    var deadline = DateTime.UtcNow + HealthTimeout;
                    // Polls every 500 ms and stops at the first of: the result file appears, the
                    // deadline passes or the agent exits. On timeout the agent is not killed;
                    // disposing only releases the handle.
                    while (!File.Exists(plan.HealthResultPath) && DateTime.UtcNow < deadline && !agent.WaitForExit(500)) { }
                }
                // No file makes ReadAllText throw, a missing key throws KeyNotFoundException and a
                // non-object JSON fails the cast; each ends in the catch as unhealthy.
                var result = (Dictionary<string, object>)Serializer.DeserializeObject(File.ReadAllText(plan.HealthResultPath));
                // Ordinal comparisons are case-sensitive, and "healthy" must be the JSON literal
                // true: the string "true" fails true.Equals.
                return string.Equals(result["token"] as string, plan.HealthToken, StringComparison.Ordinal)
                    && string.Equals(result["version"] as string, plan.ExpectedVersion, StringComparison.Ordinal)
                    && true.Equals(result["healthy"]);
            }
            catch (Exception ex)
            {
                Log("Health check failed: " + ex.Message);
                return false;
            }
        }

        private static string GetArgument(string[] args, string name)
        {
            // Names match case-insensitively; the value is the argument after the name.
            int index = Array.FindIndex(args, x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            // A name that is absent or last gives an empty string, e.g. {"--plan"} yields "".
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : string.Empty;
        }

        private static void Log(string message)
        {
            // One line per message with a UTC round-trip timestamp; the file is opened and closed
            // on each call.
            File.AppendAllText(logPath, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }
    }
}
