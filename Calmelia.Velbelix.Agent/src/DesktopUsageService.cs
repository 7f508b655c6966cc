/*
 * Fetches the signed-in user's usage quota from an auth server and returns it as JSON text. A
 * session token stored on this machine is sent as a bearer credential, and the server's body is
 * passed back unchanged. If there is no token, or the request fails with a web or I/O error, a
 * small failure object is returned instead. The server base URL is read again for every request.
 * It comes from the local config file, or from the shared file when the local one yields no
 * entries, and otherwise from a built-in default. Each config file is looked for beside the
 * executable first, then in the working directory.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class DesktopUsageService
    {
        private const string DefaultAuthBaseUrl = "https://auth.example:10001";
        private const string LocalConfigFileName = "llm.config.local.json";
        private const string SharedConfigFileName = "llm.config.json";
        /// <summary>
        /// One serializer writes the failure objects and parses the config files.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// The serializer's default length limit is raised to int.MaxValue, so large config files
        /// are not rejected for their size.
        /// </summary>
        public DesktopUsageService()
        {
            serializer.MaxJsonLength = int.MaxValue;
        }

        /// <summary>
        /// The result is either the server body, which is not validated, or
        /// {"available":false,"error":code}. Non-success HTTP statuses surface from HttpWebRequest
        /// as WebException, so a 401 also becomes usage_unavailable. Exception types other than the
        /// two caught here propagate.
        /// </summary>
        public string GetUsageQuotaJson()
        {
            string sessionToken = DesktopAuthService.TryReadLocalSessionToken();
            // A missing token returns before any network call.
            if (string.IsNullOrWhiteSpace(sessionToken))
            {
                return FailureJson("login_required");
            }

            try
            {
                return GetJson("/api/v1/usage/me", sessionToken);
            }
            catch (System.Net.WebException ex)
            {
                AppLogger.Log("Failed to read usage quota: " + ex.Message);
                return FailureJson("usage_unavailable");
            }
            catch (System.IO.IOException ex)
            {
                AppLogger.Log("Failed to read usage quota: " + ex.Message);
                return FailureJson("usage_unavailable");
            }
        }

        /// <summary>
        /// The body is always decoded as UTF-8, whatever charset the response declares. The nested
        /// using blocks dispose the reader, the stream and the response.
        /// </summary>
        private string GetJson(string path, string bearerToken)
        {
            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)CreateRequest(path, "GET", bearerToken).GetResponse())
            using (System.IO.Stream stream = response.GetResponseStream())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private System.Net.HttpWebRequest CreateRequest(string path, string method, string bearerToken)
        {
            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(GetAuthBaseUrl().TrimEnd('/') + path);
            request.Method = method;
            request.Accept = "application/json";
            // Both the overall response timeout and each stream read are capped at 15000 ms.
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                request.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }

            return request;
        }

        /// <summary>
        /// Callers can pass their own fallback URL. A local file that parses to any entries, even
        /// without AuthBaseUrl, stops the shared file from being read, and the fallback is then
        /// used.
        /// </summary>
        internal string GetAuthBaseUrl(string defaultAuthBaseUrl = DefaultAuthBaseUrl)
        {
            Dictionary<string, object> values = ReadConfigFile(LocalConfigFileName);
            if (values.Count == 0)
            {
                values = ReadConfigFile(SharedConfigFileName);
            }

            string baseUrl = GetString(values, "AuthBaseUrl");
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = defaultAuthBaseUrl;
            }

            return baseUrl.Trim().TrimEnd('/');
        }

        /// <summary>
        /// A missing file, a parse failure (ArgumentException) or a read failure (IOException) all
        /// give an empty case-insensitive dictionary; the two failures are also logged. Other
        /// exception types propagate.
        /// </summary>
        private Dictionary<string, object> ReadConfigFile(string fileName)
        {
            string path = ResolveLocalPath(fileName);
            if (!System.IO.File.Exists(path))
            {
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                return DeserializeDictionary(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));
            }
            catch (ArgumentException ex)
            {
                AppLogger.Log("Failed to parse " + fileName + ": " + ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                AppLogger.Log("Failed to read " + fileName + ": " + ex.Message);
            }

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null code falls back to usage_unavailable.
        /// </summary>
        private string FailureJson(string code)
        {
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "available", false },
                { "error", code ?? "usage_unavailable" }
            });
        }

        /// <summary>
        /// JSON whose top level is not an object, such as an array or a number, gives an empty
        /// dictionary. Otherwise the result is copied into a case-insensitive dictionary, so
        /// "authbaseurl" matches AuthBaseUrl. Keys that differ only by case make that copy throw
        /// ArgumentException, which ReadConfigFile logs as a parse failure.
        /// </summary>
        private Dictionary<string, object> DeserializeDictionary(string json)
        {
            Dictionary<string, object> values = serializer.DeserializeObject(json ?? "{}") as Dictionary<string, object>;
            if (values != null)
            {
                return new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
            }

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing key or a null value gives an empty string, and non-string values are converted
        /// with Convert.ToString.
        /// </summary>
        private static string GetString(Dictionary<string, object> source, string key)
        {
            return source == null || !source.ContainsKey(key) || source[key] == null
                ? string.Empty
                : Convert.ToString(source[key]);
        }

        /// <summary>
        /// The copy beside the executable wins when it exists. Otherwise the working-directory path
        /// is returned without checking that it exists, and the caller checks.
        /// </summary>
        private static string ResolveLocalPath(string fileName)
        {
            string besideExecutablePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, fileName);
            return System.IO.File.Exists(besideExecutablePath)
                ? besideExecutablePath
                : System.IO.Path.Combine(System.Environment.CurrentDirectory, fileName);
        }
    }
}
