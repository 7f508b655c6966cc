/*
 * Keeps a desktop login session for an account service and exposes it to a page as JSON strings.
 * Tokens and a user snapshot live in one file encrypted with Windows DPAPI for the current user.
 * Every authenticated call goes through EnsureAccessToken, which reuses the stored access token
 * while it has more than 30 seconds left and otherwise refreshes it and rewrites the file. A
 * successful write starts one process-wide 60-second heartbeat timer, and deleting the session
 * stops it. Account details are cached per instance for 60 seconds and cleared by login, logout
 * and password change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Instances are cheap and hold only a serializer and the account cache; the static helpers
    /// create fresh instances, so they never share that cache.
    /// </summary>
    internal sealed class DesktopAuthService
    {
        /// <summary>
        /// Age limit for the cached account JSON: fetched at t=0, a call at t=59s gets the cache
        /// and a call at t=60s fetches again.
        /// </summary>
        private static readonly TimeSpan AccountSnapshotLifetime = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Passed to both Protect and Unprotect; changing it makes existing session files fail to
        /// decrypt, which ReadProtectedSession handles by deleting them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Calmelia.Velbelix.Agent.Auth.v1");
        /// <summary>
        /// Guards the static timer so concurrent starts create only one timer and stop cannot race
        /// a start.
        /// </summary>
        private static readonly object HeartbeatLock = new object();
        private static Timer heartbeatTimer;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly object accountSnapshotLock = new object();
        /// <summary>
        /// An empty string together with MinValue means no cached snapshot.
        /// </summary>
        private string accountSnapshotJson = string.Empty;
        private DateTimeOffset accountSnapshotFetchedAt = DateTimeOffset.MinValue;

        /// <summary>
        /// Any failure, including a refresh that has already deleted the session, is logged and
        /// reported as an empty token, which callers read as logged out.
        /// </summary>
        internal static string TryReadLocalSessionToken()
        {
            try
            {
                return new DesktopAuthService().EnsureAccessToken();
            }
            catch (Exception exception)
            {
                AppLogger.Log("Failed to obtain access token: " + exception.Message);
                return string.Empty;
            }
        }

        internal static bool HasLocalSessionToken()
        {
            return !string.IsNullOrWhiteSpace(TryReadLocalSessionToken());
        }

        /// <summary>
        /// The raw JSON is posted unchanged, with null sent as an empty object; an HTTP error
        /// surfaces as an exception from ReadResponse, and the response body is discarded on
        /// success.
        /// </summary>
        internal static void PostAuthenticatedUpdateEvent(string json)
        {
            var service = new DesktopAuthService();
            var accessToken = service.EnsureAccessToken();
            // With no usable session the event is not sent and the exception goes back to the
            // caller.
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new InvalidOperationException("尚未登录，更新事件保留在本地队列。");
            var request = CreateRequest("/api/v1/app/updates/events", "POST", accessToken);
            var content = Encoding.UTF8.GetBytes(json ?? "{}");
            request.ContentType = "application/json";
            request.ContentLength = content.Length;
            using (var stream = request.GetRequestStream())
                stream.Write(content, 0, content.Length);
            ReadResponse(request);
        }

        /// <summary>
        /// Reads only the stored user snapshot, with no refresh or expiry check; matching is
        /// ordinal and case-sensitive, and a null permission never matches because GetStrings drops
        /// blank entries.
        /// </summary>
        internal static bool HasPermission(string permission)
        {
            var session = ReadProtectedSession();
            var user = GetDictionary(session, "user");
            var permissions = GetStrings(user, "permissions");
            return permissions.Contains(permission ?? string.Empty, StringComparer.Ordinal);
        }

        /// <summary>
        /// The session is read again after EnsureAccessToken because a refresh rewrites the file
        /// with a fresh user snapshot.
        /// </summary>
        public string GetStateJson()
        {
            var session = ReadProtectedSession();
            var accessToken = string.Empty;
            try
            {
                accessToken = EnsureAccessToken();
                session = ReadProtectedSession();
            }
            catch (Exception exception)
            {
                // If the refresh throws, the access token stays empty, so isLoggedIn is false even
                // when the first read found a user.
                AppLogger.Log("Auth state refresh failed: " + exception.Message);
            }
            var user = GetDictionary(session, "user");
            // Both a token and a non-empty user are needed to report a login.
            var isLoggedIn = !string.IsNullOrWhiteSpace(accessToken) && user.Count > 0;
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "isLoggedIn", isLoggedIn },
                { "user", PublicUser(user) },
                { "permissions", GetStrings(user, "permissions") },
                { "authBaseUrl", new DesktopUsageService().GetAuthBaseUrl("https://account-service.example:10001") }
            });
        }

        /// <summary>
        /// The email is trimmed, the password is sent as given, and a blank device name becomes the
        /// machine name. Exceptions from the request or from PersistTokens reach the caller, and
        /// nothing is saved in that case.
        /// </summary>
        public string LoginJson(string email, string password, string deviceName)
        {
            var responseJson = PostJson(
                "/api/v1/auth/login",
                new Dictionary<string, object>
                {
                    { "email", (email ?? string.Empty).Trim() },
                    { "password", password ?? string.Empty },
                    { "deviceName", string.IsNullOrWhiteSpace(deviceName) ? Environment.MachineName : deviceName.Trim() }
                },
                string.Empty);
            var response = DeserializeDictionary(responseJson);
            PersistTokens(response);
            // The cached account info belonged to the previous login, if any.
            ClearAccountSnapshot();
            return GetStateJson();
        }

        /// <summary>
        /// The cache check and the store are two separate lock sections, so two concurrent misses
        /// may both fetch, and the later store wins.
        /// </summary>
        public string GetAccountInfoJson(bool forceRefresh)
        {
            lock (accountSnapshotLock)
            {
                if (!forceRefresh
                    && !string.IsNullOrWhiteSpace(accountSnapshotJson)
                    && DateTimeOffset.UtcNow - accountSnapshotFetchedAt < AccountSnapshotLifetime)
                    return accountSnapshotJson;
            }

            try
            {
                var accessToken = EnsureAccessToken();
                if (string.IsNullOrWhiteSpace(accessToken))
                    return FailureJson("login_required", "请先登录企业账号。");

                var json = GetJson("/api/v1/account/me", accessToken);
                var response = DeserializeDictionary(json);
                // All four sections must be non-empty objects; an incomplete reply is returned as
                // a failure and is not cached.
                if (GetDictionary(response, "user").Count == 0
                    || GetDictionary(response, "account").Count == 0
                    || GetDictionary(response, "credits").Count == 0
                    || GetDictionary(response, "limits").Count == 0)
                    return FailureJson("account_contract_invalid", "账号服务返回的数据不完整，请联系管理员。");

                lock (accountSnapshotLock)
                {
                    accountSnapshotJson = json;
                    accountSnapshotFetchedAt = DateTimeOffset.UtcNow;
                }
                // The raw server JSON is returned and cached, not a re-serialized copy.
                return json;
            }
            catch (Exception exception)
            {
                // Failures are never cached, so the next call retries the server.
                AppLogger.Log("Failed to read account information: " + exception.Message);
                return FailureJsonFromException("account_unavailable", "账号信息暂时不可用，请稍后重试。", exception);
            }
        }

        /// <summary>
        /// Passes only when the account info call succeeds and the status is present and not
        /// expired; login_required, contract and network failures all stop the operation too.
        /// </summary>
        public void EnsureAccountCanExecute()
        {
            var response = DeserializeDictionary(GetAccountInfoJson(false));
            if (response.ContainsKey("error"))
                throw new InvalidOperationException("无法确认账号有效状态，操作已停止。");

            var account = GetDictionary(response, "account");
            var status = GetString(account, "status");
            if (string.IsNullOrWhiteSpace(status))
                throw new InvalidOperationException("账号状态缺失，操作已停止。");
            // Expired is detected either by status "expired" in any case or by an isExpired flag
            // given as a bool or a "true" string.
            if (string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase) || GetBoolean(account, "isExpired"))
                throw new InvalidOperationException("账号已到期，仅可查看账号信息、修改密码或退出登录。");
        }

        public string ChangePasswordJson(string currentPassword, string newPassword, string confirmPassword)
        {
            // These checks run before any network call; the confirmation must match exactly under
            // ordinal comparison.
            if (string.IsNullOrWhiteSpace(currentPassword))
                return FailureJson("current_password_required", "请输入当前密码。");
            if (string.IsNullOrWhiteSpace(newPassword))
                return FailureJson("new_password_required", "请输入新密码。");
            if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
                return FailureJson("password_confirmation_mismatch", "两次输入的新密码不一致。");

            try
            {
                var accessToken = EnsureAccessToken();
                if (string.IsNullOrWhiteSpace(accessToken))
                    return FailureJson("login_required", "登录已失效，请重新登录。");

                PostJson(
                    "/api/v1/auth/change-password",
                    new Dictionary<string, object>
                    {
                        { "currentPassword", currentPassword },
                        { "newPassword", newPassword },
                        { "confirmPassword", confirmPassword }
                    },
                    accessToken);
                // After a successful change the local session is deleted, which forces a new
                // login, as reported by reauthRequired.
                DeleteSession();
                ClearAccountSnapshot();
                return serializer.Serialize(new Dictionary<string, object>
                {
                    { "ok", true },
                    { "reauthRequired", true }
                });
            }
            catch (Exception exception)
            {
                // Only the exception message is logged; the passwords are never written to the
                // log.
                AppLogger.Log("Password change failed without logging credentials: " + exception.Message);
                return FailureJsonFromException("password_change_failed", "密码修改失败，请核对当前密码和密码强度。", exception);
            }
        }

        /// <summary>
        /// Returns a fixed reply that points the page to email and password login.
        /// </summary>
        public string StartLoginJson()
        {
            return serializer.Serialize(new { code = "password_login_required", message = "请使用账号和密码登录。" });
        }

        /// <summary>
        /// Returns a fixed unsupported state for every ticket.
        /// </summary>
        public string GetLoginStatusJson(string ticketId, string pollToken)
        {
            return serializer.Serialize(new { state = "unsupported", code = "password_login_required" });
        }

        /// <summary>
        /// The server is told about the logout only when a refresh token exists; if that call
        /// fails, the failure is logged and the local logout still completes.
        /// </summary>
        public string LogoutJson()
        {
            var session = ReadProtectedSession();
            var accessToken = GetString(session, "accessToken");
            var refreshToken = GetString(session, "refreshToken");
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                try
                {
                    // The access token may be empty or expired here, in which case CreateRequest
                    // sends no Authorization header or a stale one.
                    PostJson(
                        "/api/v1/auth/logout",
                        new Dictionary<string, object> { { "refreshToken", refreshToken } },
                        accessToken);
                }
                catch (Exception exception)
                {
                    AppLogger.Log("Server logout notification failed: " + exception.Message);
                }
            }
            DeleteSession();
            ClearAccountSnapshot();
            return GetStateJson();
        }

        /// <summary>
        /// Returns the stored token, a refreshed token, or an empty string when there is no refresh
        /// token. An expiry that is missing or unparseable counts as expired, and a token due in 20
        /// seconds is already refreshed because of the 30-second margin.
        /// </summary>
        private string EnsureAccessToken()
        {
            var session = ReadProtectedSession();
            var accessToken = GetString(session, "accessToken");
            DateTimeOffset accessExpires;
            if (!string.IsNullOrWhiteSpace(accessToken)
                && DateTimeOffset.TryParse(
                    GetString(session, "accessTokenExpiresAt"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out accessExpires)
                && accessExpires > DateTimeOffset.UtcNow.AddSeconds(30))
                return accessToken;

            var refreshToken = GetString(session, "refreshToken");
            // With no refresh token the session file is left as it is and the caller sees an empty
            // token.
            if (string.IsNullOrWhiteSpace(refreshToken))
                return string.Empty;

            try
            {
                var responseJson = PostJson(
                    "/api/v1/auth/refresh",
                    new Dictionary<string, object> { { "refreshToken", refreshToken } },
                    string.Empty);
                var response = DeserializeDictionary(responseJson);
                // PersistTokens writes the new pair and user snapshot before the token is handed
                // back.
                PersistTokens(response);
                return GetString(response, "accessToken");
            }
            catch
            {
                // Any refresh failure, whether network, server rejection or an error in
                // PersistTokens, removes the stored session before rethrowing, so a later call
                // does not retry a bad refresh token.
                DeleteSession();
                throw;
            }
        }

        /// <summary>
        /// Both tokens must be non-blank. The user stored in the session comes from /auth/me called
        /// with the new access token, and if that call fails nothing is written and the exception
        /// propagates.
        /// </summary>
        private void PersistTokens(Dictionary<string, object> tokens)
        {
            var accessToken = GetString(tokens, "accessToken");
            var refreshToken = GetString(tokens, "refreshToken");
            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
                throw new InvalidOperationException("登录服务未返回有效令牌。");
            var user = GetDictionary(tokens, "user");
            try
            {
                user = DeserializeDictionary(GetJson("/api/v1/auth/me", accessToken));
            }
            catch (Exception exception)
            {
                AppLogger.Log("Failed to load current permission snapshot: " + exception.Message);
                throw;
            }

            // Expiry values are stored as the server sent them; EnsureAccessToken parses
            // accessTokenExpiresAt as a round-trip date.
            WriteProtectedSession(new Dictionary<string, object>
            {
                { "accessToken", accessToken },
                { "accessTokenExpiresAt", GetString(tokens, "accessTokenExpiresAt") },
                { "refreshToken", refreshToken },
                { "refreshTokenExpiresAt", GetString(tokens, "refreshTokenExpiresAt") },
                { "user", user },
                { "savedAt", DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            });
            // Started only after a successful write, so the heartbeat runs only while a session
            // file exists.
            StartHeartbeat();
        }

        /// <summary>
        /// Does nothing if a timer already exists. The first tick comes 60 seconds after start and
        /// then every 60 seconds, each on a thread-pool thread with a fresh instance that may
        /// refresh the token.
        /// </summary>
        private static void StartHeartbeat()
        {
            lock (HeartbeatLock)
            {
                if (heartbeatTimer != null)
                    return;
                heartbeatTimer = new Timer(
                    _ =>
                    {
                        try
                        {
                            var service = new DesktopAuthService();
                            var accessToken = service.EnsureAccessToken();
                            if (!string.IsNullOrWhiteSpace(accessToken))
                                service.PostJson("/api/v1/auth/heartbeat", new Dictionary<string, object>(), accessToken);
                        }
                        catch (Exception exception)
                        {
                            // Errors are logged so the timer keeps running; a failed refresh
                            // inside a tick deletes the session, which disposes this timer.
                            AppLogger.Log("Device heartbeat failed: " + exception.Message);
                        }
                    },
                    null,
                    TimeSpan.FromSeconds(60),
                    TimeSpan.FromSeconds(60));
            }
        }

        /// <summary>
        /// Clears the field under the lock so a later StartHeartbeat can create a new timer.
        /// </summary>
        private static void StopHeartbeat()
        {
            lock (HeartbeatLock)
            {
                if (heartbeatTimer == null)
                    return;
                heartbeatTimer.Dispose();
                heartbeatTimer = null;
            }
        }

        private string GetJson(string path, string bearerToken)
        {
            return ReadResponse(CreateRequest(path, "GET", bearerToken));
        }

        /// <summary>
        /// A null body is sent as an empty JSON object; the raw response text is returned for the
        /// caller to parse.
        /// </summary>
        private string PostJson(string path, Dictionary<string, object> body, string bearerToken)
        {
            var request = CreateRequest(path, "POST", bearerToken);
            var bytes = Encoding.UTF8.GetBytes(serializer.Serialize(body ?? new Dictionary<string, object>()));
            request.ContentType = "application/json";
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            return ReadResponse(request);
        }

        /// <summary>
        /// TLS 1.2 is set process-wide on every call. The URL is the auth base URL plus the given
        /// path, both reads and writes time out after 20 seconds, and Expect100Continue is off so
        /// POST bodies go out without waiting for a 100 Continue reply.
        /// </summary>
        private static HttpWebRequest CreateRequest(string path, string method, string bearerToken)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(
                new DesktopUsageService().GetAuthBaseUrl("https://account-service.example:10001") + path);
            request.Method = method;
            request.Accept = "application/json";
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.ServicePoint.Expect100Continue = false;
            request.Headers["X-Velbelix-Client-Version"] = ProductInfo.ProductVersion;
            // A blank token omits the Authorization header, which the login and refresh calls rely
            // on.
            if (!string.IsNullOrWhiteSpace(bearerToken))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            return request;
        }

        /// <summary>
        /// A non-success status raises WebException; the server's error body then becomes the
        /// message of the rethrown InvalidOperationException, so FailureJsonFromException can pass
        /// a JSON error through. With no body, the transport message is used, and the original
        /// exception is kept as the inner exception.
        /// </summary>
        private static string ReadResponse(HttpWebRequest request)
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null) return string.Empty;
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch (WebException exception)
            {
                var body = string.Empty;
                if (exception.Response != null)
                {
                    using (var reader = new StreamReader(exception.Response.GetResponseStream(), Encoding.UTF8))
                        body = reader.ReadToEnd();
                }
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(body) ? exception.Message : body,
                    exception);
            }
        }

        /// <summary>
        /// Null is parsed as an empty object, and valid JSON that is not an object yields an empty
        /// dictionary; keys become case-insensitive. Malformed JSON throws ArgumentException.
        /// </summary>
        private Dictionary<string, object> DeserializeDictionary(string json)
        {
            var value = serializer.DeserializeObject(json ?? "{}") as Dictionary<string, object>;
            return value == null
                ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A message such as {"code":"x","message":"y"} is returned with ok:false added; a plain
        /// message like "timed out" fails to parse, and JSON without error, code or message also
        /// falls back to the generic failure.
        /// </summary>
        private string FailureJsonFromException(string code, string fallbackMessage, Exception exception)
        {
            try
            {
                var parsed = DeserializeDictionary(exception == null ? null : exception.Message);
                if (parsed.Count > 0 && (parsed.ContainsKey("error") || parsed.ContainsKey("code") || parsed.ContainsKey("message")))
                {
                    parsed["ok"] = false;
                    return serializer.Serialize(parsed);
                }
            }
            catch (ArgumentException)
            {
                // A non-JSON backend failure is normalized below without exposing transport details.
            }
            return FailureJson(code, fallbackMessage);
        }

        private string FailureJson(string code, string message)
        {
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "ok", false },
                { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } }
            });
        }

        private void ClearAccountSnapshot()
        {
            lock (accountSnapshotLock)
            {
                accountSnapshotJson = string.Empty;
                accountSnapshotFetchedAt = DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// The JSON is encrypted for the current Windows user, written to a .tmp file, and then
        /// swapped in with File.Replace or File.Move, so a failed write does not leave a
        /// half-written session file.
        /// </summary>
        private static void WriteProtectedSession(Dictionary<string, object> session)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var plaintext = Encoding.UTF8.GetBytes(serializer.Serialize(session));
            var encrypted = ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser);
            var path = AppPaths.SecureAuthFile;
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, encrypted);
            if (File.Exists(path))
                File.Replace(temporary, path, null);
            else
                File.Move(temporary, path);
        }

        /// <summary>
        /// A missing file means no session. A file that cannot be read, decrypted or parsed is
        /// deleted, which also stops the heartbeat, and is treated as logged out; other exception
        /// types propagate.
        /// </summary>
        private static Dictionary<string, object> ReadProtectedSession()
        {
            if (!File.Exists(AppPaths.SecureAuthFile))
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var encrypted = File.ReadAllBytes(AppPaths.SecureAuthFile);
                var plaintext = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var json = Encoding.UTF8.GetString(plaintext);
                var value = serializer.DeserializeObject(json) as Dictionary<string, object>;
                return value == null
                    ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, object>(value, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception exception) when (
                exception is CryptographicException || exception is IOException || exception is ArgumentException)
            {
                AppLogger.Log("Secure auth session could not be read: " + exception.Message);
                DeleteSession();
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The heartbeat is stopped first so no tick keeps using the session being removed.
        /// </summary>
        private static void DeleteSession()
        {
            StopHeartbeat();
            if (File.Exists(AppPaths.SecureAuthFile))
                File.Delete(AppPaths.SecureAuthFile);
        }

        /// <summary>
        /// Never returns null: a missing key or a value that is not an object gives an empty
        /// dictionary, and a found object is copied with case-insensitive keys.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            object value;
            Dictionary<string, object> result;
            return source != null && source.TryGetValue(key, out value) && (result = value as Dictionary<string, object>) != null
                ? new Dictionary<string, object>(result, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Numbers and booleans are formatted with the invariant culture; a missing key or a null
        /// value gives an empty string.
        /// </summary>
        private static string GetString(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Accepts a real bool or a string that bool.TryParse reads in any case; every other value
        /// is false.
        /// </summary>
        private static bool GetBoolean(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null)
                return false;
            if (value is bool)
                return (bool)value;
            bool parsed;
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) && parsed;
        }

        /// <summary>
        /// JSON arrays arrive as object[] from DeserializeObject, with ArrayList also accepted;
        /// blank entries are dropped, and any other shape gives an empty array.
        /// </summary>
        private static string[] GetStrings(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) return new string[0];
            var array = value as object[];
            if (array != null)
                return array.Select(v => Convert.ToString(v)).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
            var list = value as ArrayList;
            return list == null
                ? new string[0]
                : list.Cast<object>().Select(v => Convert.ToString(v)).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
        }

        /// <summary>
        /// Only these five fields reach the page, all as strings; permissions are returned
        /// separately by GetStateJson.
        /// </summary>
        private static Dictionary<string, object> PublicUser(Dictionary<string, object> user)
        {
            return new Dictionary<string, object>
            {
                { "id", GetString(user, "id") },
                { "email", GetString(user, "email") },
                { "displayName", GetString(user, "displayName") },
                { "organizationName", GetString(user, "organizationName") },
                { "lastLoginAt", GetString(user, "lastLoginAt") }
            };
        }
    }
}
