/*
 * Fetches the signed-in user's model list from the gateway and turns each entry into a flat option
 * dictionary with fixed gateway settings and flags read from the entry. With no local session
 * token it skips the network and returns an empty list. Create, update and delete answer with a
 * fixed error JSON instead of calling the gateway. The gateway base URL is resolved again on every
 * request: from the local config file, then the shared one, then a built-in default. Network, IO
 * and JSON errors are logged and turned into an empty list, with the out flag telling callers
 * whether the request got through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class DesktopModelProfileService
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private const string DefaultAuthBaseUrl = "https://gateway.example:10001";
        private const string LocalConfigFileName = "llm.config.local.json";
        private const string SharedConfigFileName = "llm.config.json";

        public DesktopModelProfileService()
        {
            // Lifts the serializer's default maximum JSON length so long model lists or config
            // files are not rejected; this one instance serializes and deserializes for the whole
            // service.
            serializer.MaxJsonLength = int.MaxValue;
        }

        /// <summary>
        /// loaded is false only when the gateway request itself fails. With no session token it is
        /// true and the list is empty, so callers can tell "signed out" from "gateway unreachable".
        /// </summary>
        public object[] GetUserModelOptions(out bool loaded)
        {
            loaded = false;
            var token = DesktopAuthService.TryReadLocalSessionToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                loaded = true;
                return new object[0];
            }

            try
            {
                // GetResponse throws WebException for error statuses and timeouts, so those reach
                // the first catch with loaded still false.
                var json = GetJson("/api/v1/models", token);
                // Set before parsing, so a body that is not valid JSON raises ArgumentException in
                // the serializer, which is caught below with loaded already true, giving an empty
                // list.
                loaded = true;
                return ParseUserModelOptions(json);
            }
            catch (WebException ex)
            {
                AppLogger.Log("Failed to list model profiles: " + ex.Message);
                return new object[0];
            }
            catch (IOException ex)
            {
                AppLogger.Log("Failed to list model profiles: " + ex.Message);
                return new object[0];
            }
            catch (ArgumentException ex)
            {
                AppLogger.Log("Failed to parse model profiles: " + ex.Message);
                return new object[0];
            }
        }

        /// <summary>
        /// Create, update and delete all ignore their arguments and return the same
        /// model_admin_required error, so profiles cannot be changed from this client; the error's
        /// shape comes from FailureJson.
        /// </summary>
        public string CreateProfileJson(DesktopModelProfileDraft draft)
        {
            return FailureJson("model_admin_required", "模型供应商与密钥仅允许在企业管理端配置");
        }

        public string UpdateProfileJson(string profileId, DesktopModelProfileDraft draft)
        {
            return FailureJson("model_admin_required", "模型供应商与密钥仅允许在企业管理端配置");
        }

        public string DeleteProfileJson(string profileId)
        {
            return FailureJson("model_admin_required", "模型供应商与密钥仅允许在企业管理端配置");
        }

        private Dictionary<string, object> BuildProfileBody(DesktopModelProfileDraft draft, bool includeEmptyApiKey)
        {
            draft = draft ?? DesktopModelProfileDraft.FromPage(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            var body = new Dictionary<string, object>
            {
                { "label", draft.Label ?? string.Empty },
                { "provider", draft.ProviderId ?? string.Empty },
                { "baseUrl", draft.BaseUrl ?? string.Empty },
                { "upstreamModel", draft.UpstreamModel ?? string.Empty },
                { "supportsTools", true },
                { "supportsVision", draft.SupportsVision },
                { "enableThinking", false },
                { "enableDsmlToolCalls", false },
                { "enableStreamOptions", true }
            };
            if (includeEmptyApiKey || !string.IsNullOrWhiteSpace(draft.ApiKey))
            {
                body["apiKey"] = draft.ApiKey ?? string.Empty;
            }
            int contextTokens;
            if (int.TryParse(draft.ContextTokens ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out contextTokens) && contextTokens > 0)
            {
                body["contextTokens"] = contextTokens;
            }
            int maxOutputTokens;
            if (int.TryParse(draft.MaxOutputTokens ?? string.Empty, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxOutputTokens) && maxOutputTokens > 0)
            {
                body["maxOutputTokens"] = maxOutputTokens;
            }
            return body;
        }

        /// <summary>
        /// Reads the top-level data array and skips entries that are not JSON objects or have a
        /// blank id, so the result can be shorter than the array. Keys inside each entry match
        /// case-sensitively, because only the root dictionary is copied into a case-insensitive
        /// one.
        /// </summary>
        private object[] ParseUserModelOptions(string json)
        {
            var root = DeserializeDictionary(json);
            var data = GetArray(root, "data");
            var result = new List<object>();
            for (var i = 0; i < data.Length; i++)
            {
                var item = data[i] as Dictionary<string, object>;
                if (item == null)
                {
                    continue;
                }
                var profileId = GetString(item, "id");
                if (string.IsNullOrWhiteSpace(profileId))
                {
                    continue;
                }
                // The id doubles as description and upstream model:
                // {"id":"m1","displayName":"Model One","contextWindow":32000} becomes id,
                // modelProfileId, description and upstreamModel "m1", label "Model One",
                // contextTokens 32000, maxOutputTokens 0 and available true.
                var upstream = profileId;
                // Provider, baseUrl, apiKeyHint, supportsTools and the isBuiltIn, isLocal,
                // isUserProfile and requiresLogin flags are the same for every entry; only the
                // GetBoolean flags vary, using the defaults shown when an entry omits them.
                result.Add(new Dictionary<string, object>
                {
                    { "id", profileId },
                    { "label", GetString(item, "displayName") },
                    { "description", upstream },
                    { "provider", "calmelia-gateway" },
                    { "baseUrl", "https://gateway.example:10001/v1" },
                    { "contextTokens", GetInteger(item, "contextWindow") },
                    { "maxOutputTokens", GetInteger(item, "maxOutputTokens") },
                    { "isBuiltIn", true },
                    { "isLocal", false },
                    { "isUserProfile", false },
                    { "requiresLogin", true },
                    { "available", GetBoolean(item, "available", true) },
                    { "modelProfileId", profileId },
                    { "upstreamModel", upstream },
                    { "apiKeyHint", "server-managed" },
                    { "supportsTools", true },
                    { "supportsVision", GetBoolean(item, "supportsVision", false) },
                    { "enableThinking", GetBoolean(item, "enableThinking", false) },
                    { "enableDsmlToolCalls", GetBoolean(item, "enableDsmlToolCalls", false) },
                    { "enableStreamOptions", GetBoolean(item, "enableStreamOptions", true) }
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Reads the whole body as UTF-8 whatever charset the response declares; the nested using
        /// blocks dispose reader, stream and response even if ReadToEnd throws.
        /// </summary>
        private string GetJson(string path, string bearerToken)
        {
            using (var response = (HttpWebResponse)CreateRequest(path, "GET", bearerToken).GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private string PostJson(string path, Dictionary<string, object> body, string bearerToken)
        {
            var request = CreateRequest(path, "POST", bearerToken);
            var data = Encoding.UTF8.GetBytes(serializer.Serialize(body ?? new Dictionary<string, object>()));
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private string PatchJson(string path, Dictionary<string, object> body, string bearerToken)
        {
            var request = CreateRequest(path, "PATCH", bearerToken);
            var data = Encoding.UTF8.GetBytes(serializer.Serialize(body ?? new Dictionary<string, object>()));
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private string DeleteJson(string path, string bearerToken)
        {
            var request = CreateRequest(path, "DELETE", bearerToken);
            request.ContentLength = 0;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                return serializer.Serialize(new Dictionary<string, object> { { "ok", (int)response.StatusCode >= 200 && (int)response.StatusCode < 300 } });
            }
        }

        /// <summary>
        /// Builds every gateway request: the base URL plus a path starting with '/', a JSON Accept
        /// header, and 15-second connect and read/write timeouts. The Authorization header is added
        /// only for a non-blank token.
        /// </summary>
        private HttpWebRequest CreateRequest(string path, string method, string bearerToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(GetAuthBaseUrl().TrimEnd('/') + path);
            request.Method = method;
            request.Accept = "application/json";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            // This is set on the ServicePoint, which requests to the same host share, so it
            // applies to them too; request bodies go out without waiting for an interim 100
            // response.
            request.ServicePoint.Expect100Continue = false;
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            return request;
        }

        /// <summary>
        /// The shared file is consulted only when the local one yields no keys at all: missing,
        /// unreadable, invalid or "{}". A local file with other keys but no AuthBaseUrl still wins,
        /// and the default is then used.
        /// </summary>
        private string GetAuthBaseUrl()
        {
            var config = ReadConfigFile(LocalConfigFileName);
            if (config.Count == 0)
            {
                config = ReadConfigFile(SharedConfigFileName);
            }

            var value = GetString(config, "AuthBaseUrl");
            if (string.IsNullOrWhiteSpace(value))
            {
                value = DefaultAuthBaseUrl;
            }

            return value.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Missing files, read failures and invalid JSON each yield an empty case-insensitive
        /// dictionary instead of an exception, which makes GetAuthBaseUrl fall through to the next
        /// source.
        /// </summary>
        private Dictionary<string, object> ReadConfigFile(string fileName)
        {
            var path = ResolveLocalPath(fileName);
            if (!File.Exists(path))
            {
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                return DeserializeDictionary(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (ArgumentException ex)
            {
                AppLogger.Log("Failed to parse " + fileName + ": " + ex.Message);
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
            catch (IOException ex)
            {
                AppLogger.Log("Failed to read " + fileName + ": " + ex.Message);
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private string ReadErrorBody(WebException ex)
        {
            var response = ex.Response;
            if (response == null)
            {
                return string.Empty;
            }

            using (response)
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return string.Empty;
                }

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Produces {"error":{"code":...,"message":...}} with no ok field; a null code or message
        /// is replaced by a fixed fallback.
        /// </summary>
        private string FailureJson(string code, string message)
        {
            return serializer.Serialize(new Dictionary<string, object>
            {
                {
                    "error",
                    new Dictionary<string, object>
                    {
                        { "code", code ?? "model_profile_unavailable" },
                        { "message", message ?? "模型保存服务暂不可用，请稍后重试" }
                    }
                }
            });
        }

        /// <summary>
        /// A null string is read as "{}", and a top-level array or scalar yields an empty
        /// dictionary; invalid JSON throws ArgumentException. The copy's case-insensitive comparer
        /// lets AuthBaseUrl match any casing in the config file.
        /// </summary>
        private Dictionary<string, object> DeserializeDictionary(string json)
        {
            var value = serializer.DeserializeObject(json ?? "{}") as Dictionary<string, object>;
            return value == null ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing, null or non-array value gives an empty array, so callers can loop without
        /// further checks.
        /// </summary>
        private static object[] GetArray(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return new object[0];
            }
            return source[key] as object[] ?? new object[0];
        }

        private static string GetString(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return string.Empty;
            }
            return Convert.ToString(source[key]);
        }

        /// <summary>
        /// Never throws for bad data: negatives clamp to 0, and unparsable strings, non-numeric
        /// types and values beyond Int32 all give 0. A decimal such as 4096.0 converts to 4096, and
        /// fractions round to the nearest even integer, as Convert.ToInt32 does.
        /// </summary>
        private static int GetInteger(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return 0;
            }
            try
            {
                return Math.Max(0, Convert.ToInt32(source[key]));
            }
            catch (FormatException)
            {
                return 0;
            }
            catch (InvalidCastException)
            {
                return 0;
            }
            catch (OverflowException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Accepts a JSON boolean or a string bool.TryParse understands, such as "true" or "False";
        /// anything else, including the number 1, returns defaultValue.
        /// </summary>
        private static bool GetBoolean(Dictionary<string, object> source, string key, bool defaultValue)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return defaultValue;
            }
            var value = source[key] as bool?;
            if (value.HasValue)
            {
                return value.Value;
            }
            bool parsed;
            return bool.TryParse(Convert.ToString(source[key]), out parsed) ? parsed : defaultValue;
        }

        /// <summary>
        /// Prefers the application's base directory. If the file is not there, it returns the
        /// current-directory path without checking it, leaving the existence test to
        /// ReadConfigFile.
        /// </summary>
        private static string ResolveLocalPath(string fileName)
        {
            var candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
            return Path.Combine(Environment.CurrentDirectory, fileName);
        }
    }
}
