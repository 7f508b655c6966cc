/*
 * Runs the desktop services against an in-process backend started per test on a free loopback
 * port. The services are pointed at it by writing llm.config.local.json beside the test binaries.
 * Sign-in, account checks, model lists, chat turns, tool audits and update checks go through the
 * service classes, while the tests read or change server state (AccountPaid, AuditRecords,
 * Releases) directly. Dispose logs out, deletes the config file and disposes the server, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Autodesk.AutoCAD.StandIn.Host;
using Calmelia.Velbelix.Agent;
using Calmelia.Velbelix.Backend;
using Xunit;

namespace Calmelia.Velbelix.Tests
{
    /// <summary>
    /// The agent's server-side jobs, run through its own services against the in-process backend
    /// stand-in, which llm.config.local.json beside the test binaries points them at.
    /// </summary>
    public sealed class BackendServiceTests : IDisposable
    {
        /// <summary>
        /// A single path shared by every test in the class; xUnit runs one class's tests one at a
        /// time, which this shared file needs.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "llm.config.local.json");
        private readonly BackendServer server;
        private readonly DesktopAuthService auth = new DesktopAuthService();
        /// <summary>
        /// The 12 base64 characters, one of them padding, decode to 8 bytes, matching SizeBytes and
        /// the 8 bytes decoded that the chat turn reports.
        /// </summary>
        private static readonly LlmImageAttachment PlanImage = new LlmImageAttachment { ObjectKey = "data:image/png;base64,iVBORw0KGgo=", FileName = "plan.png", MimeType = "image/png", SizeBytes = 8 };

        public BackendServiceTests()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new BackendServer(port);
            server.Start();
            // Written after Start so that BaseUrl is known; services created in the tests find the
            // server through this file.
            File.WriteAllText(ConfigPath, "{\"AuthBaseUrl\":\"" + server.BaseUrl + "\"}");
        }

        public void Dispose()
        {
            // Logout runs while the config file and server still exist.
            auth.LogoutJson();
            File.Delete(ConfigPath);
            server.Dispose();
        }

        [Fact]
        public void SignInRefusesAWrongPasswordAndChangePasswordReplacesIt()
        {
            Assert.True((bool)Parse(auth.LoginJson("ann@example.com", "first", "bench"))["isLoggedIn"]);
            // Signing in grants solidworks.modify, read through a static check.
            Assert.True(DesktopAuthService.HasPermission("solidworks.modify"));
            // A wrong password throws rather than returning JSON.
            Assert.Throws<InvalidOperationException>(() => auth.LoginJson("ann@example.com", "wrong", "bench"));
            // A wrong current password is answered in JSON with an error code, not thrown.
            Assert.Contains("current_password_invalid", auth.ChangePasswordJson("wrong", "second", "second"));
            // A successful change asks for reauthentication and drops the local session token;
            // from then on the old password is refused and the new one works.
            Assert.Contains("\"reauthRequired\":true", auth.ChangePasswordJson("first", "second", "second"));
            Assert.False(DesktopAuthService.HasLocalSessionToken());
            Assert.Throws<InvalidOperationException>(() => auth.LoginJson("ann@example.com", "first", "bench"));
            auth.LoginJson("ann@example.com", "second", "bench");
            Assert.False((bool)Parse(auth.LogoutJson())["isLoggedIn"]);
            // Logout also takes the permission away.
            Assert.False(DesktopAuthService.HasPermission("solidworks.modify"));
        }

        [Fact]
        public void AccountIsRefusedAsExpiredUntilTheTestSetsItPaid()
        {
            auth.LoginJson("bob@example.com", "pw", "bench");
            // The account check throws until AccountPaid is set, and the message is matched on a
            // fixed fragment.
            Assert.Contains("到期", Assert.Throws<InvalidOperationException>(() => auth.EnsureAccountCanExecute()).Message);
            server.AccountPaid = true;
            // A new service instance passes, so the check does not rely on the instance that
            // signed in.
            new DesktopAuthService().EnsureAccountCanExecute();
        }

        [Fact]
        public void ModelListReachesTheChatModelOptions()
        {
            auth.LoginJson("dee@example.com", "pw", "bench");
            bool loaded;
            // loaded reports whether the list was obtained; the profiles are then pushed into a
            // fresh chat service.
            object[] profiles = new DesktopModelProfileService().GetUserModelOptions(out loaded);
            var llm = NewChat();
            llm.SyncUserModelProfiles(profiles);
            Assert.True(loaded);
            // The ids are expected in exactly this order.
            Assert.Equal(new[] { "deepseek-v4-flash", "doubao-seed-2.0-pro" }, llm.GetModelOptions().Cast<Dictionary<string, object>>().Select(o => o["id"]));
        }

        [Theory]
        [InlineData("Start a SolidWorks part\nensure_solidworks_session {}\nnew_part {}", "new_part", "message: Created a new part document.", false)]
        [InlineData("Draw a circle in AutoCAD\ndraw_circle {\"center\":{\"x\":0,\"y\":0},\"radius\":5}", "draw_circle", "message: Created circle", false)]
        [InlineData("Draw a circle in AutoCAD\ndraw_circle {\"center\":{\"x\":0,\"y\":0},\"radius\":5}", "draw_circle", "message: Created circle", true)]
        public async Task ChatTurnRunsTheToolTheModelCallsAndReportsIt(string text, string tool, string reported, bool withImage)
        {
            SignInPaid("eve@example.com");
            // Started here because the turns can call AutoCAD tools, and stopped in finally even
            // when an assertion fails.
            AutoCADHost host = AutoCADHost.Start(AutoCADHost.DefaultPluginPath(), null);
            try
            {
                var images = withImage ? new[] { PlanImage } : null;
                LlmCommandResult result = await NewChat().ProcessAsync(text, "chat-1", "turn-1", "", images);
                Assert.StartsWith("Tool results:", result.Reply);
                Assert.Contains(reported, result.Reply);
            }
            finally
            {
                host.Stop();
            }
            // The last audit record names the tool that ran, and usage reports 2 requests.
            Assert.Equal(tool, server.AuditRecords.Last()["toolName"]);
            Assert.Contains("\"requests\":2", new DesktopUsageService().GetUsageQuotaJson());
        }

        [Fact]
        public async Task ChatTurnCanBeCancelledAndImagesArePreprocessed()
        {
            SignInPaid("fay@example.com");
            var llm = NewChat();
            // Cancelling from the request-started event aborts the first turn with
            // OperationCanceledException; unsubscribing lets the later turns run.
            llm.ModelRequestStarted += llm.CancelCurrentOperation;
            await Assert.ThrowsAsync<OperationCanceledException>(() => llm.ProcessAsync("Hello"));
            llm.ModelRequestStarted -= llm.CancelCurrentOperation;
            LlmCommandResult result = await llm.ProcessAsync("What is on this plan?", "chat-2", "turn-1", "", new[] { PlanImage });
            // With the first config the image is preprocessed and described by name, MIME type and
            // sizes.
            Assert.Contains("plan.png (image/png, 8 bytes, inline, 8 bytes decoded)", result.Reply);
            // Rewriting the config mid-test turns off the platform preprocessor and declares a
            // vision-capable model; the next turn picks up the new file and names that model.
            File.WriteAllText(ConfigPath, "{\"AuthBaseUrl\":\"" + server.BaseUrl + "\",\"UsePlatformVisionPreprocessor\":false,\"Models\":[{\"Id\":\"doubao-seed-2.0-pro\",\"ModelProfileId\":\"doubao\",\"SupportsVision\":true}]}");
            result = await llm.ProcessAsync("What is on this plan?", "chat-3", "turn-1", "", new[] { PlanImage });
            Assert.Contains("visionModel: doubao-seed-2.0-pro", result.Reply);
            Assert.Contains("image seen, 8 bytes decoded", result.Reply);
        }

        [Fact]
        public void ToolRunIsAudited()
        {
            auth.LoginJson("cy@example.com", "pw", "bench");
            DesktopToolAuditService.Report("draw_line", AgentResult.Exit("denied", 403), 12, "deepseek-v4-flash", "chat-1", "turn-1");
            // A single Report call yields exactly one record on the server, carrying the tool, the
            // status from AgentResult.Exit and the turn id.
            var record = Assert.Single(server.AuditRecords);
            Assert.Equal("draw_line", record["toolName"]);
            Assert.Equal("denied", record["status"]);
            Assert.Equal("turn-1", record["turnId"]);
        }

        [Theory]
        [InlineData(true, "idle", "no_update", "")]
        [InlineData(false, "failed", "update_available", "update_check_failed")]
        public void UpdateCheckFindsNothingOrRefusesTheOfferedPackage(bool onlyCurrentVersion, string state, string decision, string errorCode)
        {
            // With every release set to the running version there is nothing newer, giving
            // no_update; otherwise the server's releases offer a package that the check ends up
            // refusing.
            if (onlyCurrentVersion)
                server.Releases.ForEach(release => release["version"] = ProductInfo.ProductVersion);
            using (var updates = new UpdateManager(null, null))
            {
                updates.CheckForUpdatesJson();
                Dictionary<string, object> result = Parse(updates.GetStateJson());
                // Polls up to 100 times, 100 ms apart (about 10 seconds), while the state is
                // checking or downloading, then asserts on the state it settles in.
                for (int i = 0; i < 100 && new[] { "checking", "downloading" }.Contains(result["state"]); i++)
                {
                    Thread.Sleep(100);
                    result = Parse(updates.GetStateJson());
                }
                Assert.Equal(state, result["state"]);
                Assert.Equal(decision, result["decision"]);
                Assert.Equal(errorCode, result["errorCode"]);
            }
        }

        /// <summary>
        /// Signs in, marks the account paid, then confirms that it can execute.
        /// </summary>
        private void SignInPaid(string email)
        {
            auth.LoginJson(email, "pw", "bench");
            server.AccountPaid = true;
            auth.EnsureAccountCanExecute();
        }

        /// <summary>
        /// A fresh chat service over new SolidWorks and AutoCAD agents; the last argument is a
        /// delegate that returns an empty string.
        /// </summary>
        private static LlmCommandService NewChat()
        {
            var autoCAD = new AutoCADAgent(new AutoCADBridgeController(new AutoCADBridgeClient(new NamedPipeAutoCADBridgeTransport())));
            return new LlmCommandService(new SolidWorksAgent(new SolidWorksController()), autoCAD, () => string.Empty);
        }

        private static Dictionary<string, object> Parse(string json)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }
    }
}
