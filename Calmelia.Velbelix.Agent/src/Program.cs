/*
 * Starts the desktop agent. It refuses to start while an update install holds its mutex or another
 * copy is running. It then builds the SolidWorks and AutoCAD agents and the command service, and
 * runs either the tool test form or the chat form. When started with a post-update token and
 * result path, the chat form enters health mode. Once the form is shown, a handshake checks the
 * version and tool counts, writes a JSON result under the updates folder, and either leaves health
 * mode or exits. Exit code 3 means an install is under way, 2 means already running, and 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Calmelia.Velbelix.Agent
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            AppLogger.Configure();
            // Each missing argument reads as an empty string, never null.
            string healthToken = GetArgument(args, "--post-update-token");
            string healthResult = GetArgument(args, "--post-update-result");
            string expectedVersion = GetArgument(args, "--post-update-expected");
            // The install-lock check is skipped when a health token is given, so such a launch
            // still starts while the install mutex exists.
            if (string.IsNullOrWhiteSpace(healthToken))
            {
                Mutex installMutex;
                if (Mutex.TryOpenExisting("Local\\Calmelia.Velbelix.Update.Install", out installMutex))
                {
                    // Only the mutex's existence matters, so the handle is released at once.
                    installMutex.Dispose();
                    MessageBox.Show("应用正在更新，请稍候。", ProductInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 3;
                }
            }
            // This per-session mutex is owned for the whole run and keeps a second launch in the
            // same session out; it is released when Main returns.
            using (Mutex singleInstance = new Mutex(true, "Local\\Calmelia.Velbelix.Agent", out bool createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show(ProductInfo.ProductName + "已经在运行。", ProductInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 2;
                }
                // A machine-wide mutex is also taken when access allows. If access is denied, the
                // app runs with only the local one; a using block on a null handle does nothing.
                Mutex globalInstance = null;
                try
                {
                    globalInstance = new Mutex(true, "Global\\Calmelia.Velbelix.Agent", out bool createdGlobalNew);
                }
                catch (UnauthorizedAccessException)
                {
                }
                using (globalInstance)
                {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SolidWorksAgent agent = new SolidWorksAgent(new SolidWorksController());
            AutoCADAgent autoCadAgent = new AutoCADAgent(new AutoCADBridgeController(new AutoCADBridgeClient(new NamedPipeAutoCADBridgeTransport())));
            LlmCommandService service = new LlmCommandService(agent, autoCadAgent);

            // "--tools" must be the first argument to open the test form; no health handshake runs
            // in that mode.
            if (args != null && args.Length > 0 && string.Equals(args[0], "--tools", StringComparison.OrdinalIgnoreCase))
            {
                Application.Run(new ToolTestForm(service));
                return 0;
            }

            ChatForm form = new ChatForm(agent, service);
            // Health mode needs both the token and the result path. An empty expected version
            // simply fails the version check.
            if (!string.IsNullOrWhiteSpace(healthToken) && !string.IsNullOrWhiteSpace(healthResult))
            {
                form.SetPostUpdateHealthMode(true);
                // The handshake starts only when the form is first shown, so it checks a live
                // window.
                form.Shown += async delegate
                {
                    await WritePostUpdateHealthAsync(healthToken, healthResult, expectedVersion, agent, autoCadAgent, form);
                };
            }
            Application.Run(form);
            return 0;
                }
            }
        }

        private static async Task WritePostUpdateHealthAsync(
            string token,
            string path,
            string expectedVersion,
            SolidWorksAgent solidWorksAgent,
            AutoCADAgent autoCadAgent,
            ChatForm form)
        {
            // Waits 1.5 seconds after the form appears before checking.
            await Task.Delay(1500);
            try
            {
                // The token must be exactly 64 hex digits, in either case. Anything else ends the
                // handshake with a log entry and no result file.
                if (token.Length != 64 || !IsHex(token))
                {
                    throw new InvalidOperationException("健康握手 token 无效。");
                }

                // The trailing separator makes the prefix test match whole folder names. With
                // updates at C:\A\Updates, C:\A\Updates2\r.json fails while C:\A\Updates\r.json
                // passes; case is ignored.
                string allowedRoot = Path.GetFullPath(AppPaths.Updates).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                if (!fullPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("健康握手路径越界。");
                }

                int solidWorksToolCount = solidWorksAgent.GetToolDefinitions().Length;
                int autoCadToolCount = autoCadAgent.GetToolDefinitions().Length;
                // All four conditions must hold, and the tool counts must equal 41 and 46 exactly.
                bool healthy =
                    !form.IsDisposed &&
                    string.Equals(ProductInfo.ProductVersion, expectedVersion, StringComparison.Ordinal) &&
                    solidWorksToolCount == 41 &&
                    autoCadToolCount == 46;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                WriteAtomic(fullPath, serializer.Serialize(new Dictionary<string, object>
                {
                    { "token", token },
                    { "version", ProductInfo.ProductVersion },
                    { "healthy", healthy },
                    { "solidWorksTools", solidWorksToolCount },
                    { "autoCadTools", autoCadToolCount },
                    { "createdAt", DateTimeOffset.UtcNow.ToString("o") }
                }));
                // When healthy, the app leaves health mode and keeps running; otherwise Exit is
                // queued on the form's UI thread through BeginInvoke.
                if (healthy)
                {
                    form.SetPostUpdateHealthMode(false);
                }
                else
                {
                    form.BeginInvoke((Action)Application.Exit);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected token or path, is only logged. The form stays
                // in health mode and no exit is requested.
                AppLogger.Log("Post-update health handshake failed: " + ex);
            }
        }

        /// <summary>
        /// Returns the value after the first matching flag, compared case-insensitively. A flag in
        /// last position has no value and yields empty. Example: "--post-update-token abc" gives
        /// "abc".
        /// </summary>
        private static string GetArgument(string[] args, string name)
        {
            for (int i = 0; args != null && i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// An empty string passes, but the caller has already required 64 characters.
        /// </summary>
        private static bool IsHex(string value)
        {
            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes to path.tmp first and then swaps it in, so the result file is not left
        /// half-written. The text is UTF-8 without a byte-order mark.
        /// </summary>
        private static void WriteAtomic(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, content, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace needs an existing target, and File.Move throws if the target
                // exists; that is why there are two branches.
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
    }
}
