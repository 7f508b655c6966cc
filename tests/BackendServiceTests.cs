using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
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
        private static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "llm.config.local.json");
        private readonly BackendServer server;
        private readonly DesktopAuthService auth = new DesktopAuthService();

        public BackendServiceTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new BackendServer(port);
            server.Start();
            File.WriteAllText(ConfigPath, "{\"AuthBaseUrl\":\"" + server.BaseUrl + "\"}");
        }

        public void Dispose()
        {
            auth.LogoutJson();
            File.Delete(ConfigPath);
            server.Dispose();
        }

        [Fact]
        public void SignInRefusesAWrongPasswordAndChangePasswordReplacesIt()
        {
            Assert.True((bool)Parse(auth.LoginJson("ann@example.com", "first", "bench"))["isLoggedIn"]);
            Assert.True(DesktopAuthService.HasPermission("solidworks.modify"));
            Assert.Throws<InvalidOperationException>(() => auth.LoginJson("ann@example.com", "wrong", "bench"));
            Assert.Contains("current_password_invalid", auth.ChangePasswordJson("wrong", "second", "second"));
            Assert.Contains("\"reauthRequired\":true", auth.ChangePasswordJson("first", "second", "second"));
            Assert.False(DesktopAuthService.HasLocalSessionToken());
            Assert.Throws<InvalidOperationException>(() => auth.LoginJson("ann@example.com", "first", "bench"));
            auth.LoginJson("ann@example.com", "second", "bench");
            Assert.False((bool)Parse(auth.LogoutJson())["isLoggedIn"]);
            Assert.False(DesktopAuthService.HasPermission("solidworks.modify"));
        }

        [Fact]
        public void AccountIsRefusedAsExpiredUntilTheTestSetsItPaid()
        {
            auth.LoginJson("bob@example.com", "pw", "bench");
            Assert.Contains("到期", Assert.Throws<InvalidOperationException>(() => auth.EnsureAccountCanExecute()).Message);
            server.AccountPaid = true;
            new DesktopAuthService().EnsureAccountCanExecute();
        }

        [Fact]
        public void ToolRunIsAudited()
        {
            auth.LoginJson("cy@example.com", "pw", "bench");
            DesktopToolAuditService.Report("draw_line", AgentResult.Exit("denied", 403), 12, "deepseek-v4-flash", "chat-1", "turn-1");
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
            if (onlyCurrentVersion)
                server.Releases.ForEach(release => release["version"] = ProductInfo.ProductVersion);
            using (var updates = new UpdateManager(null, null))
            {
                updates.CheckForUpdatesJson();
                Dictionary<string, object> result = Parse(updates.GetStateJson());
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

        private static Dictionary<string, object> Parse(string json)
        {
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
        }
    }
}
