/*
 * Turns one JSON request line into one JSON response line. The request object is parsed into plain
 * dictionaries, its requestId and action are read, and the action with its parameters is passed to
 * the handler. Unparsable input, a missing action, a handler exception and a null result all still
 * end in a response with requestId, ok, message and error.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    internal sealed class AutoCADBridgeProtocol
    {
        private readonly IAutoCADBridgeActionHandler handler;

        public AutoCADBridgeProtocol(IAutoCADBridgeActionHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            this.handler = handler;
        }

        public string HandleRequest(string requestJson)
        {
            Dictionary<string, object> request;
            try
            {
                // Malformed or empty input throws from JsonDocument.Parse; that and any other
                // parse exception become a failure with an empty requestId.
                request = DeserializeRequest(requestJson);
            }
            catch
            {
                AutoCADBridgeDiagnostics.Write("protocol invalid JSON");
                return SerializeResponse(string.Empty, AutoCADBridgeActionResult.Failure("Invalid AutoCAD bridge request JSON."));
            }

            // Valid JSON whose root is not an object, such as [1,2], "x" or null, reaches this
            // point as null.
            if (request == null)
            {
                return SerializeResponse(string.Empty, AutoCADBridgeActionResult.Failure("Invalid AutoCAD bridge request JSON."));
            }

            // Non-string values are converted to text, so a numeric requestId 42 is echoed back as
            // "42".
            string requestId = ReadString(request, "requestId");
            string action = ReadString(request, "action");
            if (string.IsNullOrWhiteSpace(action))
            {
                AutoCADBridgeDiagnostics.Write("protocol missing action");
                return SerializeResponse(requestId, AutoCADBridgeActionResult.Failure("AutoCAD bridge action is required."));
            }

            AutoCADBridgeDiagnostics.Write("protocol action: " + action);
            // A parameters value that is missing, null or not an object (an array, say) becomes an
            // empty dictionary, so the handler never receives null.
            Dictionary<string, object> parameters = request.ContainsKey("parameters") ?
                request["parameters"] as Dictionary<string, object> :
                null;

            AutoCADBridgeActionResult result;
            try
            {
                result = handler.Execute(action, parameters ?? new Dictionary<string, object>());
            }
            catch (Exception exception)
            {
                AutoCADBridgeDiagnostics.WriteException("protocol action failed: " + action, exception);
                // Only the exception message goes back to the client; the exception type appears
                // only in the log.
                result = AutoCADBridgeActionResult.Failure(exception.Message);
            }

            return SerializeResponse(requestId, result ?? AutoCADBridgeActionResult.Failure("AutoCAD bridge action returned no result."));
        }

        private static Dictionary<string, object> DeserializeRequest(string requestJson)
        {
            // The JsonDocument is disposed on return, so its elements are copied into standalone
            // objects first and none of them outlive it.
            using (JsonDocument document = JsonDocument.Parse(requestJson ?? string.Empty))
            {
                return ConvertJsonElement(document.RootElement) as Dictionary<string, object>;
            }
        }

        /// <summary>
        /// Maps JSON recursively to plain values: objects to Dictionary&lt;string, object&gt;,
        /// arrays to object[], strings to string, true and false to bool, and null or any other
        /// kind to null.
        /// </summary>
        private static object ConvertJsonElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // A repeated key keeps its last value instead of throwing.
                        data[property.Name] = ConvertJsonElement(property.Value);
                    }
                    return data;
                case JsonValueKind.Array:
                    List<object> values = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        values.Add(ConvertJsonElement(item));
                    }
                    return values.ToArray();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    long longValue;
                    // Integers that fit in a long stay long, e.g. 3 becomes 3L; 3.5 or
                    // 9223372036854775808 become double.
                    if (element.TryGetInt64(out longValue))
                    {
                        return longValue;
                    }
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        private string SerializeResponse(string requestId, AutoCADBridgeActionResult result)
        {
            Dictionary<string, object> response = new Dictionary<string, object>();
            response["requestId"] = requestId ?? string.Empty;
            response["ok"] = result.Ok;
            response["message"] = result.Message;
            response["error"] = result.Error;

            return JsonSerializer.Serialize(response);
        }

        private static string ReadString(Dictionary<string, object> data, string key)
        {
            // A missing key and a JSON null both give an empty string, which HandleRequest treats
            // as absent.
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                return string.Empty;
            }

            return Convert.ToString(data[key]);
        }
    }
}
