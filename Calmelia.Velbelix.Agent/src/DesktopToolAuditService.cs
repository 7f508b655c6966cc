/*
 * Reports one tool execution to the gateway's audit endpoint as a JSON POST carrying the tool
 * name, a derived status, duration, model and session identifiers. Nothing is sent when no local
 * session token is found. Each call blocks for up to 5 seconds per timeout; WebException and
 * IOException are logged and swallowed, while any other exception reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal static class DesktopToolAuditService
    {
        public static void Report(string toolName, AgentResult result, int durationMs, string modelId, string chatSessionId, string turnId)
        {
            var token = DesktopAuthService.TryReadLocalSessionToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            try
            {
                var serializer = new JavaScriptSerializer();
                // Negative durations are sent as 0, and correlationId and clientExecutionId are
                // two fresh GUIDs per report, so neither links separate reports.
                var payload = serializer.Serialize(new Dictionary<string, object>
                {
                    { "toolName", toolName ?? string.Empty },
                    { "status", Status(result) },
                    { "durationMs", Math.Max(0, durationMs) },
                    { "modelId", modelId ?? string.Empty },
                    { "correlationId", Guid.NewGuid().ToString("N") },
                    { "clientExecutionId", Guid.NewGuid().ToString("N") },
                    { "chatSessionId", chatSessionId ?? string.Empty },
                    { "turnId", turnId ?? string.Empty }
                });
                var data = Encoding.UTF8.GetBytes(payload);
                // The audit path is appended straight to the URL from the usage service's lookup,
                // so a trailing slash there would produce "//" in the request URL.
                var request = (HttpWebRequest)WebRequest.Create(new DesktopUsageService().GetAuthBaseUrl("https://gateway.example:10001") + "/api/v1/audit/tool-executions");
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000;
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                request.ContentLength = data.Length;
                request.Headers["X-Velbelix-Client-Version"] = ProductInfo.ProductVersion;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // The empty block only disposes the response so its connection is released; error
                // statuses throw WebException from GetResponse and are logged below.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException)
            {
                AppLogger.Log("Tool audit upload failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A null result gives "failed". ShouldExit with exit code 403 gives "denied", and any
        /// other nonzero code gives "failed". Everything else, including a nonzero ExitCode without
        /// ShouldExit, counts as "completed".
        /// </summary>
        private static string Status(AgentResult result)
        {
            if (result == null)
            {
                return "failed";
            }
            if (result.ShouldExit && result.ExitCode != 0)
            {
                return result.ExitCode == 403 ? "denied" : "failed";
            }
            return "completed";
        }
    }
}
