/*
 * Runs the separate updater executable under mono against plan files written to a per-test
 * temporary folder, and checks that it refuses bad input. Each test writes a plan, calls
 * RunUpdater, then inspects the exit code, standard error, the log and the app file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Calmelia.Velbelix.Update;
using Xunit;

namespace Calmelia.Velbelix.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, which the
        /// constructor creates and the test deletes at its end.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velbelix-updater-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(folder);
        }

        private static int RunUpdater(string planPath, out string error)
        {
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calmelia.Velbelix.Updater.exe");
            // The updater is expected next to the test assembly, and int.MaxValue is passed as the
            // parent id.
            var start = new ProcessStartInfo("mono", "\"" + updater + "\" --plan \"" + planPath + "\" --parent " + int.MaxValue) { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so the child cannot block on a
                // full pipe while the test waits for it to exit.
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void PackageThatFailsValidationIsRefusedWithoutTouchingTheApp()
        {
            string app = Path.Combine(folder, "velbelix.Agent.exe");
            File.WriteAllText(app, "old");
            // If the updater ran this "installer", it would overwrite the app.
            string installer = Path.Combine(folder, "setup.exe");
            // The script rewrites the app file to "new", so if "old" survives, the script never
            // ran.
            File.WriteAllText(installer, "#!/bin/sh\necho new > \"" + app + "\"\n");
            Process.Start("chmod", "+x \"" + installer + "\"").WaitForExit();
            // Size and hash match the script, but the descriptor has no download URL or manifest,
            // and the same package serves as both target and rollback.
            var package = new UpdatePackageDescriptor { Version = "9.9.9", LocalPath = installer, SizeBytes = new FileInfo(installer).Length, Sha256 = UpdateSecurity.ComputeSha256(installer) };
            var plan = new UpdateInstallationPlan
            {
                Target = package,
                Rollback = package,
                AgentExePath = app,
                ExpectedVersion = "9.9.9",
                HealthToken = new string('a', 64),
                HealthResultPath = Path.Combine(folder, "health-result.json"),
                LogPath = Path.Combine(folder, "update.log")
            };
            string planPath = Path.Combine(folder, "update-plan.json");
            File.WriteAllText(planPath, new JavaScriptSerializer().Serialize(plan));

            // A non-zero exit code, the refusal line in the log and the unchanged app together
            // show that the package was stopped before anything ran.
            Assert.NotEqual(0, RunUpdater(planPath, out _));
            Assert.Contains("Update refused: target package failed verification", File.ReadAllText(plan.LogPath));
            Assert.Equal("old", File.ReadAllText(app));
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not json")]
        public void MissingOrUnreadablePlanIsRefused(string content)
        {
            string planPath = Path.Combine(folder, "update-plan.json");
            // For null, no plan file is written, which covers a missing plan; otherwise the file
            // holds text that cannot be parsed as JSON.
            if (content != null) File.WriteAllText(planPath, content);
            Assert.NotEqual(0, RunUpdater(planPath, out string error));
            Assert.Contains("Update plan refused", error);
            Directory.Delete(folder, true);
        }
    }
}
