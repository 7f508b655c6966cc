// Plain stand-in for the product's servers, one HttpListener on 127.0.0.1 (port from the command
// line, or from a test that starts it in-process): sign-in and account, usage, model list, LLM chat
// completions streamed as SSE, vision preprocess, tool audit, update events and update releases.
// Sign-in accepts any non-empty email/password and remembers each email's first password. The account
// is unpaid and expired; only an in-process call (a test's own) sets AccountPaid. The LLM takes tool
// calls from lines of the last user message that start with an offered tool's name and a JSON object,
// reports tool results after they come back, and otherwise repeats the message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Backend
{
    public sealed class BackendServer : IDisposable
    {
        private static readonly string[] Permissions = { "autocad.view", "autocad.export", "autocad.modify", "solidworks.view", "solidworks.modify", "solidworks.step.verify", "localfiles.browse" };
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly HttpListener listener = new HttpListener();
        private readonly object sync = new object();
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> lastLogins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly object[] models;
        private long requests, promptTokens, completionTokens;

        public BackendServer(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            string dataDirectory = Path.GetDirectoryName(typeof(BackendServer).Assembly.Location);
            models = (object[])json.DeserializeObject(File.ReadAllText(Path.Combine(dataDirectory, "models.json")));
            Releases = ((object[])json.DeserializeObject(File.ReadAllText(Path.Combine(dataDirectory, "releases.json")))).Cast<Dictionary<string, object>>().ToList();
        }

        public string BaseUrl { get; }
        public bool AccountPaid { get; set; }
        public List<Dictionary<string, object>> Releases { get; }
        public List<Dictionary<string, object>> AuditRecords { get; } = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> UpdateEvents { get; } = new List<Dictionary<string, object>>();

        public static void Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: Calmelia.Velbelix.Backend.exe PORT");
                Environment.ExitCode = 2;
                return;
            }
            var server = new BackendServer(port);
            server.Start();
            Console.WriteLine("Backend stand-in on " + server.BaseUrl + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var body = (string.IsNullOrWhiteSpace(text) ? null : json.DeserializeObject(text) as Dictionary<string, object>) ?? new Dictionary<string, object>();
                if (path == "/api/v1/auth/login") { Login(context, body); return; }
                if (path == "/api/v1/auth/refresh") { Refresh(context, body); return; }
                // The updater's requests carry no session.
                if (path == "/api/v1/app/updates/check") { Check(context); return; }
                if (path == "/api/v1/app/releases/latest") { Latest(context); return; }
                if (path.StartsWith("/api/v1/app/releases/", StringComparison.Ordinal)) { Release(context, Uri.UnescapeDataString(path.Substring(21))); return; }
                string email = Authorize(context.Request);
                if (email == null) { Reply(context, 401, Error("login_required", "Sign in first.")); return; }
                switch (path)
                {
                    case "/api/v1/auth/me": Reply(context, 200, User(email)); return;
                    case "/api/v1/auth/heartbeat": Reply(context, 200, new { ok = true }); return;
                    case "/api/v1/auth/logout": Logout(context, body); return;
                    case "/api/v1/auth/change-password": ChangePassword(context, body, email); return;
                    case "/api/v1/account/me": Account(context, email); return;
                    case "/api/v1/usage/me": Reply(context, 200, new { available = true, requests, promptTokens, completionTokens, totalTokens = promptTokens + completionTokens }); return;
                    case "/api/v1/models": Reply(context, 200, new { data = models }); return;
                    case "/v1/chat/completions": Chat(context, body); return;
                    case "/api/v1/vision/preprocess": Vision(context, body); return;
                    case "/api/v1/audit/tool-executions": Record(context, AuditRecords, body); return;
                    case "/api/v1/app/updates/events": Record(context, UpdateEvents, body); return;
                }
                Reply(context, 404, Error("not_found", "No such endpoint: " + path));
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, Error("server_error", ex.Message)); } catch (Exception) { }
            }
        }

        private void Login(HttpListenerContext context, Dictionary<string, object> body)
        {
            string email = Get(body, "email").Trim(), password = Get(body, "password");
            if (email.Length == 0 || password.Length == 0) { Reply(context, 400, Error("credentials_required", "Email and password are required.")); return; }
            lock (sync)
            {
                string known;
                if (passwords.TryGetValue(email, out known) && known != password) { Reply(context, 401, Error("invalid_credentials", "Wrong email or password.")); return; }
                passwords[email] = password;
                lastLogins[email] = DateTimeOffset.UtcNow.ToString("o");
            }
            Reply(context, 200, IssueTokens(email));
        }

        private void Refresh(HttpListenerContext context, Dictionary<string, object> body)
        {
            string email;
            lock (sync)
            {
                if (!refreshTokens.TryGetValue(Get(body, "refreshToken"), out email)) { Reply(context, 401, Error("invalid_refresh_token", "Sign in again.")); return; }
                refreshTokens.Remove(Get(body, "refreshToken"));
            }
            Reply(context, 200, IssueTokens(email));
        }

        private void Logout(HttpListenerContext context, Dictionary<string, object> body)
        {
            lock (sync)
            {
                refreshTokens.Remove(Get(body, "refreshToken"));
                accessTokens.Remove(BearerToken(context.Request));
            }
            Reply(context, 200, new { ok = true });
        }

        private void ChangePassword(HttpListenerContext context, Dictionary<string, object> body, string email)
        {
            string newPassword = Get(body, "newPassword");
            lock (sync)
            {
                if (passwords[email] != Get(body, "currentPassword")) { Reply(context, 400, Error("current_password_invalid", "The current password is wrong.")); return; }
                if (newPassword.Length == 0 || newPassword != Get(body, "confirmPassword")) { Reply(context, 400, Error("new_password_invalid", "The new password is empty or not confirmed.")); return; }
                passwords[email] = newPassword;
            }
            Reply(context, 200, new { ok = true });
        }

        private void Account(HttpListenerContext context, string email)
        {
            bool paid = AccountPaid;
            Reply(context, 200, new
            {
                user = User(email),
                account = new { status = paid ? "active" : "expired", isExpired = !paid, plan = paid ? "paid" : "unpaid" },
                credits = new { balance = paid ? 1000000 : 0, used = promptTokens + completionTokens },
                limits = new { maxOutputTokens = 384000 }
            });
        }

        private void Chat(HttpListenerContext context, Dictionary<string, object> body)
        {
            var messages = Items(body, "messages").OfType<Dictionary<string, object>>().ToList();
            var tools = Items(body, "tools").Select(t => Get(Dict(t, "function"), "name")).Where(n => n.Length > 0).ToList();
            var chunks = new List<object>();
            var reply = new StringBuilder();
            if (messages.Count > 0 && Get(messages.Last(), "role") == "tool")
            {
                reply.Append("Tool results:");
                foreach (var message in messages.AsEnumerable().Reverse().TakeWhile(m => Get(m, "role") == "tool").Reverse())
                    reply.Append("\n- " + Get(message, "content").Replace("\n", "; "));
            }
            else
            {
                var lastUser = messages.LastOrDefault(m => Get(m, "role") == "user");
                string userText = Text(lastUser);
                foreach (string line in userText.Split('\n').Select(l => l.Trim()))
                {
                    string name = tools.FirstOrDefault(t => line.StartsWith(t, StringComparison.Ordinal) && line.Substring(t.Length).TrimStart().StartsWith("{", StringComparison.Ordinal));
                    string arguments = name == null ? null : line.Substring(name.Length).Trim();
                    if (name == null || !(json.DeserializeObject(arguments) is Dictionary<string, object>))
                        continue;
                    int index = chunks.Count / 2;
                    chunks.Add(Delta("tool_calls", new object[] { new Dictionary<string, object> { { "index", index }, { "id", "call_" + Guid.NewGuid().ToString("N") }, { "type", "function" }, { "function", new { name, arguments = "" } } } }));
                    chunks.Add(Delta("tool_calls", new object[] { new Dictionary<string, object> { { "index", index }, { "function", new { arguments } } } }));
                    reply.Append(line);
                }
                if (chunks.Count == 0)
                    reply.Append("You said: " + userText);
                foreach (string url in Items(lastUser, "content").Select(p => Get(Dict(p, "image_url"), "url")).Where(u => u.Length > 0))
                    reply.Append("\n- image seen, " + DecodedLength(url) + " bytes decoded");
            }
            if (chunks.Count == 0)
                chunks.AddRange(reply.ToString().Split('\n').Select((line, i) => Delta("content", (i == 0 ? "" : "\n") + line)));
            long prompt = json.Serialize(messages).Length / 4 + 1, completion = reply.Length / 4 + 1;
            Interlocked.Increment(ref requests);
            Interlocked.Add(ref promptTokens, prompt);
            Interlocked.Add(ref completionTokens, completion);
            chunks.Add(new { choices = new object[0], usage = new { prompt_tokens = prompt, completion_tokens = completion, total_tokens = prompt + completion } });

            context.Response.ContentType = "text/event-stream";
            context.Response.SendChunked = true;
            using (var writer = new StreamWriter(context.Response.OutputStream, new UTF8Encoding(false)))
            {
                foreach (object chunk in chunks)
                {
                    writer.Write("data: " + json.Serialize(chunk) + "\n\n");
                    writer.Flush();
                }
                writer.Write("data: [DONE]\n\n");
            }
        }

        private void Vision(HttpListenerContext context, Dictionary<string, object> body)
        {
            var images = Items(body, "images").OfType<Dictionary<string, object>>().ToList();
            var description = new StringBuilder("Received " + images.Count + " image(s) for: " + Get(body, "userText"));
            foreach (var image in images)
            {
                string dataUrl = Get(image, "dataUrl");
                string source = dataUrl.Length > 0 ? "inline, " + DecodedLength(dataUrl) + " bytes decoded" : "object " + Get(image, "objectKey");
                description.Append("\n- " + Get(image, "fileName") + " (" + Get(image, "mimeType") + ", " + Get(image, "sizeBytes") + " bytes, " + source + ")");
            }
            string model = models.OfType<Dictionary<string, object>>().Where(m => true.Equals(m["supportsVision"])).Select(m => Get(m, "id")).FirstOrDefault();
            Reply(context, 200, new { ok = true, model, content = description.ToString() });
        }

        private void Record(HttpListenerContext context, List<Dictionary<string, object>> records, Dictionary<string, object> body)
        {
            lock (sync) records.Add(body);
            Reply(context, 200, new { ok = true });
        }

        private void Check(HttpListenerContext context)
        {
            var latest = Releases.OrderBy(r => ParseVersion(Get(r, "version"))).LastOrDefault();
            if (latest == null || ParseVersion(Get(latest, "version")) <= ParseVersion(context.Request.QueryString["currentVersion"]))
            {
                Reply(context, 200, new { decision = "no_update", targetVersion = "", mandatory = false, automaticExecution = false });
                return;
            }
            Reply(context, 200, new
            {
                decision = "update_available",
                targetVersion = Get(latest, "version"),
                mandatory = false,
                automaticExecution = true,
                artifact = new { installerFileName = Get(latest, "installerFileName"), url = DownloadUrl(latest), sizeBytes = latest["sizeBytes"], sha256 = Get(latest, "sha256"), manifestJson = "", signature = "", signingKeyId = "", authenticodeSignerPublicKeySha256 = "", signaturePolicy = "", minimumUpdaterVersion = "1.0.0" }
            });
        }

        private void Release(HttpListenerContext context, string version)
        {
            var release = Releases.FirstOrDefault(r => Get(r, "version") == version);
            if (release == null) { Reply(context, 404, Error("release_not_found", "No release " + version)); return; }
            // The stand-in has no signed manifests, so no release is ready for automatic update.
            Reply(context, 200, new { autoUpdateReady = false, version, url = DownloadUrl(release), installerSizeBytes = release["sizeBytes"], sha256 = Get(release, "sha256"), manifestJson = "", manifestSignature = "", signingKeyId = "", authenticodeSignerPublicKeySha256 = "", signaturePolicy = "", minimumUpdaterVersion = "1.0.0" });
        }

        private void Latest(HttpListenerContext context)
        {
            var releases = Releases.OrderByDescending(r => ParseVersion(Get(r, "version"))).Select(r => new { version = Get(r, "version"), url = DownloadUrl(r), sha256 = Get(r, "sha256"), publishedAt = Get(r, "publishedAt"), notes = r["notes"] }).ToList();
            Reply(context, 200, new { latestVersion = releases.Count == 0 ? "" : releases[0].version, releases });
        }

        private string DownloadUrl(Dictionary<string, object> release)
        {
            return BaseUrl + "/downloads/" + Get(release, "installerFileName");
        }

        private Dictionary<string, object> IssueTokens(string email)
        {
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            lock (sync)
            {
                accessTokens[access] = email;
                refreshTokens[refresh] = email;
            }
            return new Dictionary<string, object>
            {
                { "accessToken", access },
                { "refreshToken", refresh },
                { "accessTokenExpiresAt", DateTimeOffset.UtcNow.AddHours(1).ToString("o") },
                { "refreshTokenExpiresAt", DateTimeOffset.UtcNow.AddDays(30).ToString("o") }
            };
        }

        private object User(string email)
        {
            lock (sync)
                return new { id = email.ToLowerInvariant(), email, displayName = email.Split('@')[0], organizationName = "Local stand-in", lastLoginAt = lastLogins[email], permissions = Permissions };
        }

        private string Authorize(HttpListenerRequest request)
        {
            string email;
            lock (sync)
                return accessTokens.TryGetValue(BearerToken(request), out email) ? email : null;
        }

        private static string BearerToken(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
        }

        private void Reply(HttpListenerContext context, int status, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(value));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static object Error(string code, string message)
        {
            return new { error = new { code, message, type = "invalid_request_error" } };
        }

        private static object Delta(string key, object value)
        {
            return new { choices = new object[] { new { index = 0, delta = new Dictionary<string, object> { { key, value } } } } };
        }

        private static string Text(Dictionary<string, object> message)
        {
            object content = message == null || !message.ContainsKey("content") ? null : message["content"];
            var parts = content as object[];
            return parts == null ? Convert.ToString(content) ?? "" : string.Join("\n", parts.Select(p => Get(p as Dictionary<string, object>, "text")));
        }

        private static int DecodedLength(string dataUrl)
        {
            return Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',') + 1)).Length;
        }

        private static object[] Items(Dictionary<string, object> values, string key)
        {
            return (values.ContainsKey(key) ? values[key] as object[] : null) ?? new object[0];
        }

        private static Dictionary<string, object> Dict(object source, string key)
        {
            var values = source as Dictionary<string, object>;
            return values != null && values.ContainsKey(key) ? values[key] as Dictionary<string, object> : null;
        }

        private static string Get(Dictionary<string, object> values, string key)
        {
            return values != null && values.ContainsKey(key) && values[key] != null ? Convert.ToString(values[key], System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        private static Version ParseVersion(string value)
        {
            Version version;
            return Version.TryParse(value, out version) ? version : new Version(0, 0);
        }
    }
}
