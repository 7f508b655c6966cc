/*
 * Uploads a file in two steps: file metadata goes to a gateway policy path with the session token,
 * and the returned policy's uploadUrl and formData drive a multipart POST of the file bytes.
 * Callers must pass the dictionary from RequestUploadPolicy into UploadToOss. The gateway base URL
 * comes from the local config file, else the shared one, else a default, all looked up in the
 * application base directory. Failures reach callers as exceptions: InvalidOperationException with
 * caller-supplied messages, WebException from the network, or ArgumentException for a non-JSON
 * policy response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class DesktopOssUploadService
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private const string DefaultAuthBaseUrl = "https://gateway.example:10001";
        private const string LocalConfigFileName = "llm.config.local.json";
        private const string SharedConfigFileName = "llm.config.json";

        public DesktopOssUploadService()
        {
            // Lifts the serializer's default JSON length limit so large policy responses still
            // deserialize.
            serializer.MaxJsonLength = int.MaxValue;
        }

        /// <summary>
        /// Returns the gateway's response as a case-insensitive dictionary. Error statuses throw
        /// WebException and a non-JSON body throws ArgumentException; an empty body gives an empty
        /// dictionary.
        /// </summary>
        public Dictionary<string, object> RequestUploadPolicy(
            string policyPath,
            string sessionToken,
            string fileName,
            string contentType,
            int size,
            string conversationId,
            string turnId)
        {
            // Blank conversation and turn ids are sent as "draft". contentType is passed as given,
            // so null is serialized as JSON null.
            var body = new Dictionary<string, object>
            {
                { "fileName", fileName ?? string.Empty },
                { "contentType", contentType },
                { "size", size },
                { "conversationId", string.IsNullOrWhiteSpace(conversationId) ? "draft" : conversationId },
                { "turnId", string.IsNullOrWhiteSpace(turnId) ? "draft" : turnId }
            };

            return DeserializeDictionary(PostJson(policyPath, body, sessionToken));
        }

        /// <summary>
        /// Without a non-blank uploadUrl and a non-empty formData object, this throws
        /// InvalidOperationException carrying unavailableMessage before any network call.
        /// </summary>
        public void UploadToOss(
            Dictionary<string, object> policy,
            byte[] bytes,
            string contentType,
            string fileName,
            string unavailableMessage,
            string failedMessagePrefix)
        {
            var uploadUrl = GetString(policy, "uploadUrl");
            var formData = GetDictionary(policy, "formData");
            if (string.IsNullOrWhiteSpace(uploadUrl) || formData.Count == 0)
            {
                throw new InvalidOperationException(unavailableMessage);
            }

            // The boundary is "----velbelix" plus the 32 hex digits of a new GUID, which makes a
            // clash with the file bytes unlikely.
            var boundary = "----velbelix" + Guid.NewGuid().ToString("N");
            var request = (HttpWebRequest)WebRequest.Create(uploadUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Accept = "application/xml,application/json,text/plain,*/*";
            // Timeouts are 30 seconds here, against 15 for the gateway calls, since this request
            // carries the file itself.
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.ServicePoint.Expect100Continue = false;

            // The whole body is built in memory first so ContentLength can be set exactly; memory
            // use is roughly the file size plus the form fields.
            var body = BuildMultipartBody(boundary, formData, bytes, contentType, fileName);
            request.ContentLength = body.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var statusCode = (int)response.StatusCode;
                // GetResponse already throws WebException for error statuses, so this catches any
                // other non-2xx code; the exception message is failedMessagePrefix with the
                // numeric status appended.
                if (statusCode < 200 || statusCode >= 300)
                {
                    throw new InvalidOperationException(failedMessagePrefix + statusCode);
                }
            }
        }

        /// <summary>
        /// Blank input returns an empty dictionary without calling the serializer, but invalid JSON
        /// still throws ArgumentException. Only the top-level copy is case-insensitive; nested
        /// objects keep the serializer's own comparer.
        /// </summary>
        public Dictionary<string, object> DeserializeDictionary(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            var value = serializer.DeserializeObject(json) as Dictionary<string, object>;
            return value == null ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces {"ok":false,"error":{"code":...,"message":...}}; a null code or message is
        /// written as JSON null.
        /// </summary>
        public string FailureJson(string code, string message)
        {
            return serializer.Serialize(new Dictionary<string, object>
            {
                { "ok", false },
                {
                    "error",
                    new Dictionary<string, object>
                    {
                        { "code", code },
                        { "message", message }
                    }
                }
            });
        }

        /// <summary>
        /// Returns a case-insensitive copy, so changing it leaves the source untouched. A missing,
        /// null or non-object value gives an empty dictionary, which UploadToOss treats as an
        /// unavailable policy.
        /// </summary>
        public static Dictionary<string, object> GetDictionary(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key))
            {
                return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
            var value = source[key] as Dictionary<string, object>;
            return value == null ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(value, StringComparer.OrdinalIgnoreCase);
        }

        public static string GetString(Dictionary<string, object> source, string key)
        {
            if (source == null || !source.ContainsKey(key) || source[key] == null)
            {
                return string.Empty;
            }
            return Convert.ToString(source[key]) ?? string.Empty;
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

        private HttpWebRequest CreateRequest(string path, string method, string bearerToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(GetAuthBaseUrl().TrimEnd('/') + path);
            request.Method = method;
            request.Accept = "application/json";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.ServicePoint.Expect100Continue = false;
            if (!string.IsNullOrWhiteSpace(bearerToken))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            return request;
        }

        /// <summary>
        /// Reads config from disk on every gateway call; trailing slashes are removed so a path
        /// starting with '/' can be appended.
        /// </summary>
        private string GetAuthBaseUrl()
        {
            var config = LoadConfig();
            var value = GetString(config, "AuthBaseUrl");
            value = string.IsNullOrWhiteSpace(value) ? DefaultAuthBaseUrl : value;
            return value.Trim().TrimEnd('/');
        }

        /// <summary>
        /// An existing local file is used even when it lacks AuthBaseUrl; the default then applies
        /// and the shared file is not read. Read and parse errors here propagate to the caller.
        /// </summary>
        private Dictionary<string, object> LoadConfig()
        {
            var localPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalConfigFileName);
            if (File.Exists(localPath))
            {
                return DeserializeDictionary(File.ReadAllText(localPath, Encoding.UTF8));
            }
            var sharedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SharedConfigFileName);
            return File.Exists(sharedPath)
                ? DeserializeDictionary(File.ReadAllText(sharedPath, Encoding.UTF8))
                : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes one part per policy field in the dictionary's enumeration order, then the file
        /// part, then the closing delimiter. Each field part is "--boundary", a Content-Disposition
        /// line naming the field, a blank line, the value and CRLF; field names are written
        /// unescaped.
        /// </summary>
        private static byte[] BuildMultipartBody(
            string boundary,
            Dictionary<string, object> formData,
            byte[] bytes,
            string contentType,
            string fileName)
        {
            using (var stream = new MemoryStream())
            {
                foreach (var item in formData)
                {
                    WriteText(stream, "--" + boundary + "\r\n");
                    WriteText(stream, "Content-Disposition: form-data; name=\"" + item.Key + "\"\r\n\r\n");
                    WriteText(stream, Convert.ToString(item.Value) ?? string.Empty);
                    WriteText(stream, "\r\n");
                }

                WriteText(stream, "--" + boundary + "\r\n");
                WriteText(stream, "Content-Disposition: form-data; name=\"file\"; filename=\"" + SanitizeFileName(fileName) + "\"\r\n");
                WriteText(stream, "Content-Type: " + contentType + "\r\n\r\n");
                stream.Write(bytes, 0, bytes.Length);
                // The closing delimiter starts with CRLF because the file bytes are written raw,
                // with no line ending of their own.
                WriteText(stream, "\r\n--" + boundary + "--\r\n");
                return stream.ToArray();
            }
        }

        private static void WriteText(Stream stream, string text)
        {
            var data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Blank names become "attachment". Characters invalid in file names on this platform
        /// become '_', and double quotes are replaced too so the quoted filename in the header
        /// stays intact; on Windows, a/b"c.txt becomes a_b_c.txt.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            var value = string.IsNullOrWhiteSpace(fileName) ? "attachment" : fileName;
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                value = value.Replace(invalid, '_');
            }
            return value.Replace("\"", "_");
        }
    }
}
