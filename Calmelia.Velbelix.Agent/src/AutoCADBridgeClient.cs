/*
 * Sends named AutoCAD actions as JSON requests over an injected transport and turns each outcome
 * into a readable string. Call wraps the action and its parameters with a fresh request id,
 * serializes them and sends them. If the transport throws, the bootstrapper is asked to bring the
 * bridge up, and the same request is resent once with a longer timeout. ParseResponse checks the
 * reply's id against the id that was sent, then reads the reply's ok, error and message fields.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Calmelia.Velbelix.Agent;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AutoCADBridgeClient
    {
        /// <summary>
        /// Per-request wait, also used when the caller passes zero or a negative timeout.
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 3000;
        /// <summary>
        /// Lower bound for the single resend after bootstrapping, giving a freshly started bridge
        /// more time to answer.
        /// </summary>
        private const int BootstrapRetryTimeoutMilliseconds = 10000;

        private readonly IAutoCADBridgeTransport transport;
        private readonly IAutoCADBridgeBootstrapper bootstrapper;
        private readonly JavaScriptSerializer serializer;
        private readonly int timeoutMilliseconds;

        public AutoCADBridgeClient(IAutoCADBridgeTransport transport)
            : this(transport, DefaultTimeoutMilliseconds)
        {
        }

        public AutoCADBridgeClient(IAutoCADBridgeTransport transport, int timeoutMilliseconds)
            : this(transport, timeoutMilliseconds, new AutoCADBridgeBootstrapper())
        {
        }

        internal AutoCADBridgeClient(
            IAutoCADBridgeTransport transport,
            int timeoutMilliseconds,
            IAutoCADBridgeBootstrapper bootstrapper)
        {
            if (transport == null)
            {
                throw new ArgumentNullException("transport");
            }

            this.transport = transport;
            // A null bootstrapper is replaced, so TryBootstrapAndRetry can always call it.
            this.bootstrapper = bootstrapper ?? new AutoCADBridgeBootstrapper();
            // Non-positive values fall back to the default, so 0 or -1 both become 3000.
            this.timeoutMilliseconds = timeoutMilliseconds > 0 ? timeoutMilliseconds : DefaultTimeoutMilliseconds;
            serializer = new JavaScriptSerializer();
        }

        public string Call(string action, Dictionary<string, object> parameters)
        {
            // Null becomes empty and surrounding spaces are dropped, so ' list_layers ' is sent as
            // 'list_layers'. A blank action returns a message and sends nothing.
            string normalizedAction = (action ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedAction))
            {
                return "AutoCAD bridge action is required.";
            }

            // The "N" format gives 32 hex digits with no hyphens. ParseResponse compares against
            // this id to reject replies that belong to another request.
            string requestId = Guid.NewGuid().ToString("N");
            // Null parameters are sent as an empty object, not as null.
            var request = new Dictionary<string, object>
            {
                { "requestId", requestId },
                { "action", normalizedAction },
                { "parameters", parameters ?? new Dictionary<string, object>() }
            };

            string responseJson;
            try
            {
                responseJson = transport.Send(serializer.Serialize(request), timeoutMilliseconds);
            }
            catch (Exception ex)
            {
                AppLogger.Log("AutoCAD bridge transport error: " + ex);
                // The whole request, including the same id, is reused, so the retried reply is
                // matched against the original id.
                return TryBootstrapAndRetry(request, requestId, ex);
            }

            return ParseResponse(responseJson, requestId);
        }

        private string TryBootstrapAndRetry(
            Dictionary<string, object> request,
            string requestId,
            Exception originalException)
        {
            string bootstrapDiagnostic;
            try
            {
                // If starting the bridge throws, no resend happens, and the startup error and the
                // original error are reported together.
                bootstrapDiagnostic = bootstrapper.EnsureBridgeReady();
            }
            catch (Exception ex)
            {
                AppLogger.Log("AutoCAD bridge bootstrapper error: " + ex);
                return "AutoCAD plugin bridge is not connected and automatic startup failed. " +
                    "Details: " + ex.Message + " " +
                    "Original connection error: " + originalException.Message;
            }

            try
            {
                // With the default 3000 ms the retry waits 10000 ms, while a configured 15000 ms
                // stays at 15000.
                int retryTimeoutMilliseconds = Math.Max(timeoutMilliseconds, BootstrapRetryTimeoutMilliseconds);
                string responseJson = transport.Send(serializer.Serialize(request), retryTimeoutMilliseconds);
                return ParseResponse(responseJson, requestId);
            }
            catch (Exception ex)
            {
                // Only one resend is made. Any exception from that resend or from parsing its
                // reply is reported with the startup diagnostics, or with 'no diagnostics' when
                // the diagnostics are blank.
                AppLogger.Log("AutoCAD bridge retry after bootstrap failed: " + ex);
                return "AutoCAD plugin bridge is not connected after automatic startup attempt. " +
                    "Startup diagnostics: " + (string.IsNullOrWhiteSpace(bootstrapDiagnostic)
                        ? "no diagnostics"
                        : bootstrapDiagnostic) + " " +
                    "Details: " + ex.Message;
            }
        }

        private string ParseResponse(string responseJson, string requestId)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return "AutoCAD bridge returned an empty response.";
            }

            Dictionary<string, object> response;
            try
            {
                // A JSON object deserializes to a dictionary. An array or a scalar fails the cast
                // and becomes null, which is handled below.
                response = serializer.DeserializeObject(responseJson) as Dictionary<string, object>;
            }
            catch (Exception ex)
            {
                AppLogger.Log("AutoCAD bridge response parse error: " + ex);
                return "AutoCAD bridge returned an invalid response.";
            }

            if (response == null)
            {
                return "AutoCAD bridge returned an invalid response.";
            }

            string responseId = ReadString(response, "requestId");
            // A reply without a requestId is accepted. Only a present id that differs is rejected,
            // and the comparison is case-sensitive.
            if (!string.IsNullOrWhiteSpace(responseId) &&
                !string.Equals(responseId, requestId, StringComparison.Ordinal))
            {
                return "AutoCAD bridge returned a response for a different request.";
            }

            // A missing ok counts as failure. The error text comes from error, then from message,
            // then falls back to 'unknown error'.
            if (!response.ContainsKey("ok") || !Convert.ToBoolean(response["ok"]))
            {
                string error = ReadString(response, "error");
                if (string.IsNullOrWhiteSpace(error))
                {
                    error = ReadString(response, "message");
                }
                if (string.IsNullOrWhiteSpace(error))
                {
                    error = "unknown error";
                }
                return "AutoCAD bridge error: " + error;
            }

            string message = ReadString(response, "message");
            // On success the reply's message is returned, or a generic completion text when the
            // message is blank.
            return string.IsNullOrWhiteSpace(message) ? "AutoCAD bridge request completed." : message;
        }

        private static string ReadString(Dictionary<string, object> data, string key)
        {
            // Missing keys and null values read as empty. Other values go through
            // Convert.ToString, so a number 5 reads as "5".
            if (data == null || !data.ContainsKey(key) || data[key] == null)
            {
                return string.Empty;
            }

            return Convert.ToString(data[key]);
        }
    }
}
