/*
 * Runs a chat turn against an OpenAI-style chat-completions endpoint that can drive SolidWorks or
 * AutoCAD through tool calls. Process checks login, model and endpoint, then
 * RunToolCallConversation streams requests, runs each returned tool call on the matching CAD agent
 * and feeds the results back until the model answers without tools. Model settings come from a
 * JSON config file searched in several directories; secrets are stripped on load and on write, and
 * preset entries are rebuilt from PresetModels. Image attachments are first turned into a text
 * context by a vision preprocessor, either a platform endpoint or a configured vision model. The
 * in-flight HttpWebRequest is shared through activeRequest under requestLock so
 * CancelCurrentOperation can abort it, and streamed text, reasoning, token usage and each
 * assistant or tool message are published through events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// The per-turn state (activeRequest, cancellationRequested, the active conversation and turn
    /// ids) and the per-chat toolset live in instance fields, so two Process calls that overlap on
    /// one instance share them. The conversation object keeps the committed message history across
    /// turns.
    /// </summary>
    internal sealed class LlmCommandService
    {
        /// <summary>
        /// DefaultBaseUrl below is this value plus "/v1"; GetAuthBaseUrlSetting strips a trailing
        /// "/v1" and BuildProxyBaseUrlFromAuthBaseUrl adds one, so both URL forms derive from a
        /// single host.
        /// </summary>
        private const string DefaultAuthBaseUrl = "https://sw.vela-assistant.example:10001";
        private const string DefaultBaseUrl = DefaultAuthBaseUrl + "/v1";
        private const string DeepSeekV4FlashModel = "deepseek-v4-flash";
        private const string DefaultModel = DeepSeekV4FlashModel;
        private const string DeepSeekV4FlashDescription = "\u54cd\u5e94\u901f\u5ea6\u5feb\u3001\u66f4\u8010\u7528\u3001\u9002\u5408\u7b80\u5355\u4efb\u52a1\u3002";
        private const string ProxyBaseUrlEnvironmentName = "VELBELIX_LLM_PROXY_URL";
        private const string VisionPreprocessorModelEnvironmentName = "VELBELIX_VISION_PREPROCESSOR_MODEL";
        /// <summary>
        /// Fallback output-token budget, reached only when the model entry has no positive
        /// MaxOutputTokens and neither LLM_MAX_TOKENS nor the config's MaxTokens yields a positive
        /// number.
        /// </summary>
        private const int DefaultMaxTokens = 384000;
        /// <summary>
        /// Upper bound on the vision preprocessor's max_tokens: a configured MaxOutputTokens of
        /// 200000 is lowered to 131072, one of 8192 stays 8192, and a missing value becomes 131072.
        /// </summary>
        private const int DefaultVisionPreprocessorMaxTokens = 131072;
        /// <summary>
        /// Used for both Timeout and ReadWriteTimeout of the platform vision request, so connecting
        /// and reading the body are each limited to 120 seconds.
        /// </summary>
        private const int DefaultVisionPreprocessorRequestTimeoutMs = 120000;
        private const int DeepSeekV4ContextTokens = 1000000;
        /// <summary>
        /// Context size reported for any model that is not a preset and has no positive
        /// ContextTokens in its config entry.
        /// </summary>
        private const int DefaultOpenAiCompatibleContextTokens = 128000;
        /// <summary>
        /// Sentinel meaning "no limit" for tool-call rounds; RunToolCallConversation's loop
        /// condition tests for this value explicitly.
        /// </summary>
        private const int UnlimitedToolCallRounds = 0;
        /// <summary>
        /// LoadConfig prefers this file whenever it parses to a non-empty object, and
        /// WriteLocalConfig writes only to it, so settings saved by the app never touch the shared
        /// file.
        /// </summary>
        private const string LocalConfigFileName = "llm.config.local.json";
        private const string SharedConfigFileName = "llm.config.json";
        private const string DsmlTagPrefixPattern = @"\uFF5C\uFF5CDSML\uFF5C\uFF5C\s*";
        private const string SolidWorksToolsetName = "solidworks";
        private const string AutoCADToolsetName = "autocad";
        /// <summary>
        /// Gates the AutoCAD toolset in both GetToolDefinitions and ExecuteActionTool; while false
        /// the AutoCAD toolset offers no tools and every AutoCAD action is refused with code 503.
        /// </summary>
        internal static readonly bool AutoCadInteractiveFeaturesEnabled = true;
        /// <summary>
        /// Matches one DSML tool_calls block; Singleline lets the lazy body span line breaks and
        /// the lazy quantifier keeps two blocks in one reply as separate matches instead of one
        /// greedy span.
        /// </summary>
        private static readonly Regex DsmlToolCallsRegex = new Regex(@"<\s*\uFF5C\uFF5CDSML\uFF5C\uFF5C\s*tool_calls\s*>(.*?)</\s*\uFF5C\uFF5CDSML\uFF5C\uFF5C\s*tool_calls\s*>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches each invoke element inside a tool_calls block, capturing its attribute text
        /// (which holds the tool name) and its body (which holds parameters).
        /// </summary>
        private static readonly Regex DsmlInvokeRegex = new Regex(@"<\s*\uFF5C\uFF5CDSML\uFF5C\uFF5C\s*invoke\b(?<attributes>[^>]*)>(?<body>.*?)</\s*\uFF5C\uFF5CDSML\uFF5C\uFF5C\s*invoke\s*>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches each parameter element inside an invoke body, capturing attributes (name and
        /// optional string flag) and the raw value text.
        /// </summary>
        private static readonly Regex DsmlParameterRegex = new Regex(@"<\s*\uFF5C\uFF5CDSML\uFF5C\uFF5C\s*parameter\b(?<attributes>[^>]*)>(?<value>.*?)</\s*\uFF5C\uFF5CDSML\uFF5C\uFF5C\s*parameter\s*>",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the attribute name; group 3 holds a double-quoted value and group 4 a
        /// single-quoted one, and GetDsmlAttribute picks whichever succeeded.
        /// </summary>
        private static readonly Regex DsmlAttributeRegex = new Regex(@"([A-Za-z_:][A-Za-z0-9_.:-]*)\s*=\s*(""([^""]*)""|'([^']*)')",
            RegexOptions.IgnoreCase);
        /// <summary>
        /// The separator part allows spaces, underscores, dashes or nothing, so "Request ID: r-42",
        /// "request_id=r-42" and "requestid:r-42" all yield "r-42".
        /// </summary>
        private static readonly Regex ProviderRequestIdRegex = new Regex(@"request[\s_-]*id\s*[:=]\s*(?<id>[A-Za-z0-9_.:-]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Constructor order is id, label, context tokens, thinking, reasoning effort, DSML tool
        /// calls, vision, description: this preset has a 1,000,000-token context, thinking on with
        /// effort "max", DSML parsing on and no image input.
        /// </summary>
        private static readonly PresetModelDefinition[] PresetModels = new PresetModelDefinition[]
        {
            new PresetModelDefinition(DeepSeekV4FlashModel, "DeepSeek V4 Flash",
                DeepSeekV4ContextTokens, true, "max", true, false,
                "\u9ed8\u8ba4\u6587\u672c\u6a21\u578b\uff1b\u5b9e\u9645\u53ef\u7528\u6027\u7531\u4f01\u4e1a\u7ba1\u7406\u7aef\u6388\u6743\u3002")
        };
        /// <summary>
        /// Words that point to AutoCAD. ASCII-only entries such as "cad" or "2d" must match as
        /// whole words, so "cad" does not fire inside "autocad"; entries with spaces or non-ASCII
        /// characters match as plain substrings.
        /// </summary>
        private static readonly string[] AutoCadToolsetSignals = new string[]
        {
            "autocad", "auto cad", "cad", "dwg", "dxf", "layer", "block", "dimension",
            "2d", "floor plan", "\u5e73\u9762\u56fe", "\u6237\u578b\u56fe", "\u65bd\u5de5\u56fe", "\u4e8c\u7ef4", "\u56fe\u7eb8",
            "\u56fe\u5c42", "\u5e03\u5c40", "\u5757", "\u6807\u6ce8", "\u591a\u6bb5\u7ebf"
        };
        /// <summary>
        /// Words that point to SolidWorks; short ASCII entries such as "sw" or "3d" need word
        /// boundaries, so "swap" does not count as "sw".
        /// </summary>
        private static readonly string[] SolidWorksToolsetSignals = new string[]
        {
            "solidworks", "solid works", "sw", "3d", "part", "feature", "sketch",
            "extrude", "revolve", "assembly", "mate", "modeling", "\u96f6\u4ef6", "\u5efa\u6a21", "\u8349\u56fe",
            "\u4e09\u7ef4", "\u62c9\u4f38", "\u65cb\u8f6c", "\u7279\u5f81", "\u88c5\u914d", "\u914d\u5408", "\u5408\u9875", "\u9f7f\u8f6e", "\u5706\u89d2", "\u5012\u89d2"
        };
        /// <summary>
        /// Generic action verbs consulted only when neither toolset list matched; a hit defers the
        /// choice to the last-opened-toolset resolver.
        /// </summary>
        private static readonly string[] AmbiguousToolsetActionSignals = new string[]
        {
            "draw", "drawing", "draft", "create", "make", "design",
            "\u753b", "\u7ed8\u5236", "\u8bbe\u8ba1", "\u505a", "\u521b\u5efa", "\u751f\u6210"
        };
        private readonly SolidWorksAgent solidWorksAgent;
        private readonly AutoCADAgent autoCADAgent;
        private readonly JavaScriptSerializer serializer;
        private readonly LlmConversation conversation;
        /// <summary>
        /// Supplies the fallback toolset when the user text names both toolsets or only an action
        /// verb; EnsureChatToolsetName calls it through ResolveAmbiguousToolsetNameFromActivity,
        /// which turns any exception into an empty name.
        /// </summary>
        private readonly Func<string> ambiguousToolsetResolver;
        /// <summary>
        /// Guards only activeRequest, so CancelCurrentOperation can read the current request from
        /// another thread while a request is being set up or torn down.
        /// </summary>
        private readonly object requestLock = new object();
        /// <summary>
        /// Serializes read-modify-write cycles on the local config file (SyncUserModelProfiles,
        /// SetCurrentModel) and access to selectedModelOverride.
        /// </summary>
        private readonly object configLock = new object();
        /// <summary>
        /// The request currently on the wire, chat or platform vision; each request method sets it
        /// before sending and clears it in finally only if it still points at its own request.
        /// </summary>
        private HttpWebRequest activeRequest;
        /// <summary>
        /// Set from the UI thread by CancelCurrentOperation and read by the worker thread between
        /// steps and per streamed line; volatile keeps each read current. Process resets it at the
        /// start of every turn.
        /// </summary>
        private volatile bool cancellationRequested;
        /// <summary>
        /// Model chosen by SetCurrentModel in this session; GetModelSetting honors it only while
        /// the config's Model is empty or equal to it.
        /// </summary>
        private string selectedModelOverride;
        /// <summary>
        /// Toolset latched for the current chat: EnsureChatToolsetName sets it once from the first
        /// user text, and RestoreConversation replaces it with the last toolset recorded in the
        /// history.
        /// </summary>
        private string chatToolsetName;
        /// <summary>
        /// Conversation and turn ids of the running turn, kept only to pass to the tool audit
        /// report in ExecuteActionTool.
        /// </summary>
        private string activeConversationId;
        private string activeTurnId;

        /// <summary>
        /// Always the SolidWorks prompt, whatever toolset the current chat uses; turns build their
        /// prompt through GetSystemPrompt(toolsetName) instead.
        /// </summary>
        public static string SystemPrompt
        {
            get { return GetSystemPrompt(); }
        }

        /// <summary>
        /// Raised synchronously on the thread that runs Process, which is the task started by
        /// ProcessAsync, not necessarily the caller's thread; an exception thrown by a subscriber
        /// propagates into the running turn.
        /// </summary>
        public event Action<string> DebugMessage;
        public event Action ModelRequestStarted;
        public event Action<LlmTokenUsage> TokenUsageUpdated;
        public event Action<string> ReasoningDelta;
        public event Action<string> ReasoningCompleted;
        public event Action<string> VisionExtractionCompleted;
        public event Action<string> StreamDelta;
        public event Action<ChatHistoryEvent> ConversationMessage;

        /// <summary>
        /// Builds a service with no AutoCAD agent, so EnsureChatToolsetName downgrades any AutoCAD
        /// choice to SolidWorks.
        /// </summary>
        public LlmCommandService(SolidWorksAgent agent)
            : this(agent, null)
        {
        }

        public LlmCommandService(SolidWorksAgent agent, AutoCADAgent autoCADAgent)
            : this(agent, autoCADAgent, CadToolsetActivityResolver.ResolveLastOpenedToolsetName)
        {
        }

        /// <summary>
        /// A null resolver falls back to the last-opened-toolset resolver, so
        /// ambiguousToolsetResolver is never null when called.
        /// </summary>
        internal LlmCommandService(SolidWorksAgent agent, AutoCADAgent autoCADAgent, Func<string> ambiguousToolsetResolver)
        {
            solidWorksAgent = agent;
            this.autoCADAgent = autoCADAgent;
            this.ambiguousToolsetResolver = ambiguousToolsetResolver ?? CadToolsetActivityResolver.ResolveLastOpenedToolsetName;
            serializer = new JavaScriptSerializer();
            // Lifts the serializer's default length limit, since request bodies can carry whole
            // conversations and base64 image data and streamed chunks or config files can be
            // large.
            serializer.MaxJsonLength = int.MaxValue;
            conversation = new LlmConversation();
        }

        /// <summary>
        /// Convenience overload that asks the last-opened-toolset resolver for the fallback at call
        /// time.
        /// </summary>
        internal static string SelectToolsetNameForUserText(string userText)
        {
            return SelectToolsetNameForUserText(userText, CadToolsetActivityResolver.ResolveLastOpenedToolsetName());
        }

        /// <summary>
        /// Picks "autocad" or "solidworks" from keywords: "add a layer to the dwg" gives "autocad",
        /// "extrude a 3d part" gives "solidworks", "convert the dwg to a 3d part" (both) and "draw
        /// a bracket" (action verb only) fall to the normalized fallback, and "hello" gives
        /// "solidworks".
        /// </summary>
        internal static string SelectToolsetNameForUserText(string userText, string ambiguousToolsetName)
        {
            // Lowercasing is required because IsAsciiTokenCharacter treats only lowercase letters
            // as word characters; uppercase input would break the word-boundary checks.
            string text = (userText ?? string.Empty).Trim().ToLowerInvariant();
            bool mentionsAutoCad = ContainsAnyToolsetSignal(text, AutoCadToolsetSignals);
            bool mentionsSolidWorks = ContainsAnyToolsetSignal(text, SolidWorksToolsetSignals);
            // An unrecognized fallback name normalizes to empty, which ResolveAmbiguousToolsetName
            // turns into SolidWorks.
            string normalizedAmbiguousToolsetName = NormalizeToolsetName(ambiguousToolsetName);

            if (mentionsAutoCad && !mentionsSolidWorks)
            {
                return AutoCADToolsetName;
            }

            if (mentionsSolidWorks && !mentionsAutoCad)
            {
                return SolidWorksToolsetName;
            }

            if (mentionsAutoCad && mentionsSolidWorks)
            {
                return ResolveAmbiguousToolsetName(normalizedAmbiguousToolsetName);
            }

            if (LooksLikeAmbiguousToolsetAction(text))
            {
                return ResolveAmbiguousToolsetName(normalizedAmbiguousToolsetName);
            }

            return SolidWorksToolsetName;
        }

        /// <summary>
        /// Returns the fallback when it is non-blank, otherwise SolidWorks; callers pass an already
        /// normalized name, so the result is always one of the two toolset names.
        /// </summary>
        private static string ResolveAmbiguousToolsetName(string fallbackToolsetName)
        {
            if (!string.IsNullOrWhiteSpace(fallbackToolsetName))
            {
                return fallbackToolsetName;
            }

            return SolidWorksToolsetName;
        }

        private static bool LooksLikeAmbiguousToolsetAction(string text)
        {
            return ContainsAnyToolsetSignal(text, AmbiguousToolsetActionSignals);
        }

        /// <summary>
        /// True as soon as any signal matches; a blank text or null list matches nothing, so empty
        /// input falls through to the SolidWorks default.
        /// </summary>
        private static bool ContainsAnyToolsetSignal(string text, string[] signals)
        {
            if (string.IsNullOrWhiteSpace(text) || signals == null)
            {
                return false;
            }

            for (int i = 0; i < signals.Length; i++)
            {
                if (ContainsToolsetSignal(text, signals[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// ASCII-only signals need word boundaries on both sides; any other signal (containing a
        /// space, digit-letter mix with spaces, or non-ASCII characters) is a plain ordinal
        /// substring test.
        /// </summary>
        private static bool ContainsToolsetSignal(string text, string signal)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(signal))
            {
                return false;
            }

            if (IsAsciiWord(signal))
            {
                return ContainsAsciiWord(text, signal);
            }

            return text.Contains(signal);
        }

        /// <summary>
        /// True only for a non-empty string made entirely of lowercase letters, digits or
        /// underscores: "2d" qualifies, "floor plan" does not because of its space.
        /// </summary>
        private static bool IsAsciiWord(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (!IsAsciiTokenCharacter(value[i]))
                {
                    return false;
                }
            }

            return value.Length > 0;
        }

        /// <summary>
        /// Tries every occurrence until one has non-word characters (or the string edge) on both
        /// sides. For text "swap sw" and word "sw", the hit at 0 is rejected because 'a' follows,
        /// and the hit at 5 succeeds because a space precedes and the end follows.
        /// </summary>
        private static bool ContainsAsciiWord(string text, string word)
        {
            for (int index = text.IndexOf(word, StringComparison.Ordinal); index >= 0; index = text.IndexOf(word, index + word.Length, StringComparison.Ordinal))
            {
                // The string edges are treated as '\0', which is not a token character, so a word
                // at the very start or end still counts as bounded.
                char before = index == 0 ? '\0' : text[index - 1];
                int afterIndex = index + word.Length;
                char after = afterIndex >= text.Length ? '\0' : text[afterIndex];
                if (!IsAsciiTokenCharacter(before) && !IsAsciiTokenCharacter(after))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only lowercase ASCII letters, digits and underscore count as word characters; this
        /// matches the lowercased text produced in SelectToolsetNameForUserText.
        /// </summary>
        private static bool IsAsciiTokenCharacter(char value)
        {
            return (value >= 'a' && value <= 'z') || (value >= '0' && value <= '9') || value == '_';
        }

        /// <summary>
        /// Starts a turn with no conversation or turn id and no truncation point.
        /// </summary>
        public Task<LlmCommandResult> ProcessAsync(string userText)
        {
            return ProcessAsync(userText, string.Empty, string.Empty, string.Empty);
        }

        public Task<LlmCommandResult> ProcessAsync(string userText, string conversationId, string turnId, string truncateFromTurnId)
        {
            return ProcessAsync(userText, conversationId, turnId, truncateFromTurnId, null);
        }

        /// <summary>
        /// Runs the whole turn, including blocking HTTP and tool calls, inside a task; exceptions
        /// from Process, including cancellations, surface through the returned task.
        /// </summary>
        public Task<LlmCommandResult> ProcessAsync(string userText, string conversationId, string turnId, string truncateFromTurnId, IEnumerable<LlmImageAttachment> imageAttachments)
        {
            return Task.Factory.StartNew(delegate()
            {
                return Process(userText, conversationId, turnId, truncateFromTurnId, imageAttachments);
            });
        }

        /// <summary>
        /// Prepends the hidden selection context, a blank line and a "User request:" header to the
        /// trimmed user text; when the formatter returns a blank context only the trimmed text is
        /// returned.
        /// </summary>
        public static string ComposeUserTextWithSolidWorksSelectionContext(string userText, SolidWorksSelectionSnapshot selection)
        {
            string normalizedUserText = (userText ?? string.Empty).Trim();
            string hiddenContext = SolidWorksSelectionSnapshotFormatter.ToHiddenContext(selection);
            if (string.IsNullOrWhiteSpace(hiddenContext))
            {
                return normalizedUserText;
            }

            return hiddenContext + Environment.NewLine + Environment.NewLine + "User request:" + Environment.NewLine + normalizedUserText;
        }

        /// <summary>
        /// Builds a numbered "Attached engineering files:" block followed by a blank line, "User
        /// request:" and the trimmed text. Entries that are null or have no model context, file
        /// name or path are dropped, and if none remain the trimmed text is returned unchanged.
        /// </summary>
        internal static string ComposeUserTextWithFileAttachments(string userText, IEnumerable<LlmFileAttachment> fileAttachments)
        {
            string normalizedUserText = (userText ?? string.Empty).Trim();
            if (fileAttachments == null)
            {
                return normalizedUserText;
            }

            List<LlmFileAttachment> attachments = new List<LlmFileAttachment>();
            foreach (LlmFileAttachment attachment in fileAttachments)
            {
                if (attachment == null)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(attachment.ModelContext) &&
                    string.IsNullOrWhiteSpace(attachment.FileName) &&
                    string.IsNullOrWhiteSpace(attachment.FilePath))
                {
                    continue;
                }

                attachments.Add(attachment);
            }

            if (attachments.Count == 0)
            {
                return normalizedUserText;
            }

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Attached engineering files:");
            for (int i = 0; i < attachments.Count; i++)
            {
                LlmFileAttachment attachment = attachments[i];
                // Numbering starts at 1 and counts only kept attachments, so a skipped null entry
                // leaves no gap.
                builder.AppendLine("File " + (i + 1).ToString(CultureInfo.InvariantCulture) + ":");
                AppendAttachmentLine(builder, "fileName", attachment.FileName);
                // Only the presence of an object key is reported, as "local-only"; the key itself
                // is not written into the model-facing text.
                AppendAttachmentLine(builder, "contentReference", string.IsNullOrWhiteSpace(attachment.ObjectKey) ? string.Empty : "local-only");
                AppendAttachmentLine(builder, "format", attachment.Format);
                AppendAttachmentLine(builder, "mimeType", attachment.MimeType);
                // A size of zero or less is omitted rather than printed.
                if (attachment.SizeBytes > 0)
                {
                    builder.AppendLine("sizeBytes: " + attachment.SizeBytes.ToString(CultureInfo.InvariantCulture));
                }
                if (!string.IsNullOrWhiteSpace(attachment.ModelContext))
                {
                    builder.AppendLine("parsed:");
                    builder.AppendLine(attachment.ModelContext.Trim());
                }
            }

            builder.AppendLine();
            builder.AppendLine("User request:");
            builder.Append(normalizedUserText);
            return builder.ToString();
        }

        /// <summary>
        /// AutoCAD turns get only the trimmed text because the selection snapshot is
        /// SolidWorks-specific; any other or unknown toolset gets the SolidWorks selection context.
        /// </summary>
        internal static string ComposeUserTextForToolset(string userText, SolidWorksSelectionSnapshot selection, string toolsetName)
        {
            if (string.Equals(NormalizeToolsetName(toolsetName), AutoCADToolsetName, StringComparison.OrdinalIgnoreCase))
            {
                return (userText ?? string.Empty).Trim();
            }

            return ComposeUserTextWithSolidWorksSelectionContext(userText, selection);
        }

        private static void AppendAttachmentLine(StringBuilder builder, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                builder.AppendLine(name + ": " + value.Trim());
            }
        }

        /// <summary>
        /// Sets the flag first so the WebException raised by Abort is recognized as a cancellation
        /// and rethrown as OperationCanceledException; a running tool action is not interrupted,
        /// but the loop checks the flag right after it returns.
        /// </summary>
        public void CancelCurrentOperation()
        {
            cancellationRequested = true;
            HttpWebRequest request;
            lock (requestLock)
            {
                request = activeRequest;
            }
            if (request != null)
            {
                // Abort is called outside requestLock so a slow abort cannot block the worker
                // thread's finally block from clearing activeRequest.
                request.Abort();
            }
        }

        /// <summary>
        /// Uses the current toolset without latching one, so before the first turn this returns
        /// SolidWorks tools.
        /// </summary>
        internal object[] GetToolDefinitions()
        {
            return GetToolDefinitions(GetCurrentToolsetName());
        }

        /// <summary>
        /// Has the side effect of latching chatToolsetName for the chat if none is set yet.
        /// </summary>
        internal string ResolveToolsetNameForCurrentChat(string userText)
        {
            return EnsureChatToolsetName(userText);
        }

        /// <summary>
        /// Any name other than "autocad" (case-insensitive) gets SolidWorks tools; a missing
        /// AutoCAD agent yields an empty list rather than an error.
        /// </summary>
        private object[] GetToolDefinitions(string toolsetName)
        {
            if (string.Equals(toolsetName, AutoCADToolsetName, StringComparison.OrdinalIgnoreCase))
            {
                if (!AutoCadInteractiveFeaturesEnabled)
                {
                    return new object[0];
                }

                return FilterAuthorizedToolDefinitions(autoCADAgent == null ? new object[0] : autoCADAgent.GetToolDefinitions());
            }

            return FilterAuthorizedToolDefinitions(solidWorksAgent.GetToolDefinitions());
        }

        /// <summary>
        /// Keeps a definition only if it is a dictionary whose "function" dictionary has a
        /// non-blank "name" that DesktopToolPermissions allows; anything else is dropped silently,
        /// and a null input gives an empty array.
        /// </summary>
        private static object[] FilterAuthorizedToolDefinitions(object[] definitions)
        {
            List<object> filtered = new List<object>();
            if (definitions == null)
            {
                return filtered.ToArray();
            }

            for (int i = 0; i < definitions.Length; i++)
            {
                Dictionary<string, object> definition = definitions[i] as Dictionary<string, object>;
                Dictionary<string, object> function = definition != null && definition.ContainsKey("function") ? definition["function"] as Dictionary<string, object> : null;
                string name = function != null && function.ContainsKey("name") ? Convert.ToString(function["name"]) : string.Empty;
                if (!string.IsNullOrWhiteSpace(name) && DesktopToolPermissions.IsAllowed(name))
                {
                    filtered.Add(definitions[i]);
                }
            }
            return filtered.ToArray();
        }

        /// <summary>
        /// Read-only view of the latched toolset, defaulting to SolidWorks; it never picks or
        /// stores a toolset itself.
        /// </summary>
        private string GetCurrentToolsetName()
        {
            if (!string.IsNullOrWhiteSpace(chatToolsetName))
            {
                return chatToolsetName;
            }
            return SolidWorksToolsetName;
        }

        /// <summary>
        /// Latches the toolset on first use: once chatToolsetName is set, later user text is
        /// ignored until RestoreConversation replaces it, so a chat that starts on SolidWorks stays
        /// there even if later messages mention AutoCAD.
        /// </summary>
        private string EnsureChatToolsetName(string userText)
        {
            if (!string.IsNullOrWhiteSpace(chatToolsetName))
            {
                return chatToolsetName;
            }

            string resolvedToolsetName = SelectToolsetNameForUserText(userText, ResolveAmbiguousToolsetNameFromActivity());
            if (string.IsNullOrWhiteSpace(resolvedToolsetName))
            {
                return string.Empty;
            }

            // A build without an AutoCAD agent cannot run AutoCAD actions, so the choice falls
            // back to SolidWorks before it is stored.
            if (string.Equals(resolvedToolsetName, AutoCADToolsetName, StringComparison.OrdinalIgnoreCase) && autoCADAgent == null)
            {
                resolvedToolsetName = SolidWorksToolsetName;
            }

            chatToolsetName = resolvedToolsetName;
            return chatToolsetName;
        }

        /// <summary>
        /// Any exception from the resolver, or an unknown name, becomes an empty string, which the
        /// selection logic then treats as SolidWorks.
        /// </summary>
        private string ResolveAmbiguousToolsetNameFromActivity()
        {
            try
            {
                return NormalizeToolsetName(ambiguousToolsetResolver());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps names case-insensitively onto the two canonical constants; null, blank or any other
        /// value becomes empty.
        /// </summary>
        private static string NormalizeToolsetName(string toolsetName)
        {
            if (string.Equals(toolsetName, AutoCADToolsetName, StringComparison.OrdinalIgnoreCase))
            {
                return AutoCADToolsetName;
            }

            if (string.Equals(toolsetName, SolidWorksToolsetName, StringComparison.OrdinalIgnoreCase))
            {
                return SolidWorksToolsetName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the config from disk on every call; ExecuteActionTool calls this after each tool
        /// action for the audit record.
        /// </summary>
        internal string GetCurrentModel()
        {
            Dictionary<string, object> config = LoadConfig();
            return ResolveModel(config);
        }

        /// <summary>
        /// Lists presets first, then account model profiles, then loopback local models;
        /// AddModelOption and AddAccountModelProfileOption skip ids already present
        /// (case-insensitive), so a custom entry reusing a preset id is not listed twice. Every
        /// option's "available" flag is the login state.
        /// </summary>
        internal object[] GetModelOptions()
        {
            Dictionary<string, object> config = LoadConfig();
            bool isLoggedIn = DesktopAuthService.HasLocalSessionToken();
            List<Dictionary<string, object>> options = new List<Dictionary<string, object>>();
            for (int i = 0; i < PresetModels.Length; i++)
            {
                PresetModelDefinition preset = PresetModels[i];
                AddModelOption(
                    options,
                    preset.Id,
                    GetPresetModelLabel(config, preset),
                    GetPresetModelDescription(config, preset),
                    GetModelContextTokens(config, preset.Id),
                    preset.SupportsVision,
                    true,
                    true,
                    isLoggedIn);
            }
            AddAccountModelProfileOptions(options, config, isLoggedIn);
            AddConfiguredLocalModelOptions(options, config, isLoggedIn);
            return options.ToArray();
        }

        /// <summary>
        /// Rebuilds the Models array as presets, then existing custom entries that are not account
        /// profiles, then one entry per profile option; earlier profile entries are discarded, so
        /// the given options replace the whole profile set. Options without an id are skipped.
        /// </summary>
        internal void SyncUserModelProfiles(object[] profileOptions)
        {
            lock (configLock)
            {
                Dictionary<string, object> config = LoadConfig();
                List<Dictionary<string, object>> customModels = GetCustomModelConfigs(config);
                List<object> models = new List<object>();
                for (int i = 0; i < PresetModels.Length; i++)
                {
                    models.Add(BuildPresetModelConfig(config, PresetModels[i]));
                }
                for (int i = 0; i < customModels.Count; i++)
                {
                    if (!IsAccountModelProfileEntry(customModels[i]))
                    {
                        models.Add(customModels[i]);
                    }
                }
                if (profileOptions != null)
                {
                    for (int i = 0; i < profileOptions.Length; i++)
                    {
                        Dictionary<string, object> profileConfig = BuildAccountModelProfileConfig(profileOptions[i] as Dictionary<string, object>, config);
                        if (profileConfig != null)
                        {
                            models.Add(profileConfig);
                        }
                    }
                }
                config["Models"] = models.ToArray();
                WriteLocalConfig(config);
            }
        }

        /// <summary>
        /// Refuses when not logged in or when the model is not a preset, account profile or
        /// loopback local model; on success it persists Model and sets the in-memory override that
        /// GetModelSetting checks.
        /// </summary>
        internal bool SetCurrentModel(string model)
        {
            model = (model ?? string.Empty).Trim();
            if (!DesktopAuthService.HasLocalSessionToken())
            {
                return false;
            }
            lock (configLock)
            {
                Dictionary<string, object> config = LoadConfig();
                // Rebuilds preset entries first so IsSupportedModel and the saved file see the
                // current preset definitions.
                EnsurePresetModelConfigs(config);
                if (!IsSupportedModel(config, model))
                {
                    return false;
                }
                config["Model"] = model;
                WriteLocalConfig(config);
                selectedModelOverride = model;
            }
            return true;
        }

        internal int GetCurrentModelContextTokens()
        {
            Dictionary<string, object> config = LoadConfig();
            string model = ResolveModel(config);
            return GetModelContextTokens(config, model);
        }

        /// <summary>
        /// Runs a tool outside any conversation with the fixed call id "manual-tool-call"; blank
        /// arguments become "{}", and a null result is replaced by an empty Continue result before
        /// its fields are copied into the returned dictionary.
        /// </summary>
        internal Dictionary<string, object> ExecuteToolForTest(string name, string argumentsJson)
        {
            ToolCall toolCall = new ToolCall("manual-tool-call", name ?? string.Empty, string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            AgentResult result = ExecuteToolCallSafely(toolCall) ?? AgentResult.Continue(string.Empty);
            return new Dictionary<string, object>
            {
                { "tool", name ?? string.Empty },
                { "arguments", string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson },
                { "shouldExit", result.ShouldExit },
                { "exitCode", result.ExitCode },
                { "message", result.Message ?? string.Empty }
            };
        }

        /// <summary>
        /// Rebuilds committed conversation messages from stored history: only "message" events with
        /// user, assistant or tool roles are kept, and the history is cut before any tool-call
        /// exchange that was left unanswered.
        /// </summary>
        public void RestoreConversation(IList<ChatHistoryEvent> historyEvents)
        {
            List<object> messages = new List<object>();
            List<ChatHistoryEvent> restorableEvents = new List<ChatHistoryEvent>();
            string restoredToolsetName = string.Empty;
            if (historyEvents != null)
            {
                for (int i = 0; i < historyEvents.Count; i++)
                {
                    ChatHistoryEvent historyEvent = historyEvents[i];
                    // Every event is scanned for a toolset, including ones not restored, and the
                    // last non-empty name wins.
                    string toolsetName = NormalizeToolsetName(historyEvent == null ? string.Empty : historyEvent.ToolsetName);
                    if (!string.IsNullOrWhiteSpace(toolsetName))
                    {
                        restoredToolsetName = toolsetName;
                    }
                    if (IsRestorableConversationEvent(historyEvent))
                    {
                        restorableEvents.Add(historyEvent);
                    }
                }
            }

            IList<ChatHistoryEvent> safeEvents = TrimIncompleteToolCallTurns(restorableEvents);
            for (int i = 0; i < safeEvents.Count; i++)
            {
                messages.Add(ToChatMessage(safeEvents[i]));
            }

            // An empty result clears the latch, so the next turn picks a toolset afresh from its
            // user text.
            chatToolsetName = restoredToolsetName;
            conversation.RestoreCommittedMessages(messages);
        }

        /// <summary>
        /// Returns the longest prefix in which every assistant tool-call message is followed
        /// directly by tool replies with the same ids in order. For [user t1, assistant t1 calls
        /// a,b, tool a, tool b, assistant t1, user t2, assistant t2 calls c], call c has no reply,
        /// so the turn start of index 6 is found (5) and five events are kept.
        /// </summary>
        private static IList<ChatHistoryEvent> TrimIncompleteToolCallTurns(IList<ChatHistoryEvent> historyEvents)
        {
            if (historyEvents == null || historyEvents.Count == 0)
            {
                return new List<ChatHistoryEvent>();
            }

            for (int i = 0; i < historyEvents.Count; i++)
            {
                ChatHistoryEvent historyEvent = historyEvents[i];
                // A tool message reached here was not consumed as a reply to the preceding
                // assistant call, so it is orphaned and the history is cut at the start of its
                // turn.
                if (IsHistoryRole(historyEvent, "tool"))
                {
                    return CopyHistoryEvents(historyEvents, FindTurnStart(historyEvents, i));
                }

                if (!IsHistoryRole(historyEvent, "assistant"))
                {
                    continue;
                }

                IList<string> toolCallIds = ReadToolCallIds(historyEvent);
                if (toolCallIds.Count == 0)
                {
                    continue;
                }

                if (!IsToolCallSequenceAnswered(historyEvents, i, toolCallIds))
                {
                    return CopyHistoryEvents(historyEvents, FindTurnStart(historyEvents, i));
                }

                // Skips over the tool replies just validated; the loop's own increment then moves
                // to the event after the last reply.
                i += toolCallIds.Count;
            }

            return historyEvents;
        }

        /// <summary>
        /// Expects the reply for the call at offset k exactly at assistantIndex + 1 + k; a blank
        /// expected id, a missing event, a non-tool role or a different id each fail the check.
        /// </summary>
        private static bool IsToolCallSequenceAnswered(IList<ChatHistoryEvent> historyEvents, int assistantIndex, IList<string> toolCallIds)
        {
            for (int offset = 0; offset < toolCallIds.Count; offset++)
            {
                string expectedToolCallId = toolCallIds[offset];
                if (string.IsNullOrWhiteSpace(expectedToolCallId))
                {
                    return false;
                }

                int toolIndex = assistantIndex + 1 + offset;
                if (toolIndex >= historyEvents.Count)
                {
                    return false;
                }

                ChatHistoryEvent nextEvent = historyEvents[toolIndex];
                if (!IsHistoryRole(nextEvent, "tool") ||
                    !string.Equals(nextEvent.ToolCallId ?? string.Empty, expectedToolCallId, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A call entry that is not a dictionary or lacks "id" contributes an empty string, which
        /// IsToolCallSequenceAnswered counts as unanswered.
        /// </summary>
        private static IList<string> ReadToolCallIds(ChatHistoryEvent historyEvent)
        {
            List<string> ids = new List<string>();
            object[] toolCalls = historyEvent == null ? null : historyEvent.ToolCalls;
            if (toolCalls == null)
            {
                return ids;
            }

            for (int i = 0; i < toolCalls.Length; i++)
            {
                Dictionary<string, object> toolCall = toolCalls[i] as Dictionary<string, object>;
                ids.Add(toolCall != null && toolCall.ContainsKey("id") ? Convert.ToString(toolCall["id"]) : string.Empty);
            }

            return ids;
        }

        /// <summary>
        /// Walks back over contiguous earlier events with the same non-blank TurnId; an event
        /// without a TurnId cuts exactly at itself, and a null neighbour stops the walk.
        /// </summary>
        private static int FindTurnStart(IList<ChatHistoryEvent> historyEvents, int index)
        {
            string turnId = historyEvents[index] == null ? string.Empty : historyEvents[index].TurnId;
            if (string.IsNullOrWhiteSpace(turnId))
            {
                return index;
            }

            int start = index;
            while (start > 0 && historyEvents[start - 1] != null && string.Equals(historyEvents[start - 1].TurnId ?? string.Empty, turnId, StringComparison.Ordinal))
            {
                start--;
            }

            return start;
        }

        /// <summary>
        /// Clamps count to the list size and to zero, so a negative or oversized count cannot index
        /// out of range.
        /// </summary>
        private static IList<ChatHistoryEvent> CopyHistoryEvents(IList<ChatHistoryEvent> historyEvents, int count)
        {
            List<ChatHistoryEvent> events = new List<ChatHistoryEvent>();
            int safeCount = Math.Max(0, Math.Min(count, historyEvents == null ? 0 : historyEvents.Count));
            for (int i = 0; i < safeCount; i++)
            {
                events.Add(historyEvents[i]);
            }
            return events;
        }

        private static bool IsHistoryRole(ChatHistoryEvent historyEvent, string role)
        {
            return historyEvent != null && string.Equals(historyEvent.Role, role, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Validates everything before any network call: a missing session token, an unsupported
        /// model, a blank base URL, or an endpoint outside the allowed hosts each throw
        /// InvalidOperationException with a user-facing message.
        /// </summary>
        private LlmCommandResult Process(string userText, string conversationId, string turnId, string truncateFromTurnId, IEnumerable<LlmImageAttachment> imageAttachments)
        {
            // Clears any cancellation left from an earlier turn; a Cancel issued before this line
            // is therefore lost.
            cancellationRequested = false;
            Dictionary<string, object> config = LoadConfig();
            // Normalized before the login check, so an attachment without an object key throws
            // even when the user is signed out.
            List<LlmImageAttachment> normalizedImageAttachments = NormalizeImageAttachments(imageAttachments);
            if (!DesktopAuthService.HasLocalSessionToken())
            {
                throw new InvalidOperationException(GetLoginRequiredMessage());
            }
            string model = ResolveModel(config);
            if (!IsSupportedModel(config, model))
            {
                throw new InvalidOperationException("\u6a21\u578b\u672a\u914d\u7f6e\uff0c\u8bf7\u68c0\u67e5 " + LocalConfigFileName + " \u7684 Model / Models[]\u3002");
            }
            string baseUrl = GetBaseUrlSetting(config, model);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException("\u672c\u5730\u6a21\u578b\u5730\u5740\u4e0d\u53ef\u7528\uff0c\u8bf7\u5728 " + LocalConfigFileName + " \u7684 Models[] \u4e2d\u914d\u7f6e\u672c\u673a BaseUrl\u3002");
            }
            // Presets and account profiles must go to a loopback address or the auth service's
            // host; any other model must point at a loopback address.
            if (IsServerBackedModel(config, model))
            {
                if (!IsAllowedBuiltInProxyBaseUrl(baseUrl, config))
                {
                    throw new InvalidOperationException("\u5185\u7f6e\u6a21\u578b\u4ee3\u7406\u5730\u5740\u5fc5\u987b\u662f Vela 绘图助手\u8ba4\u8bc1\u670d\u52a1\u540c\u57df\u6216\u672c\u673a\u56de\u73af\u5730\u5740\uff0c\u8bf7\u68c0\u67e5 AuthBaseUrl / ProxyBaseUrl / " + ProxyBaseUrlEnvironmentName + "\u3002");
                }
            }
            else if (!IsLocalModelBaseUrl(baseUrl))
            {
                throw new InvalidOperationException("\u672c\u5730\u6a21\u578b\u5730\u5740\u4e0d\u53ef\u7528\uff0c\u8bf7\u5728 " + LocalConfigFileName + " \u7684 Models[] \u4e2d\u914d\u7f6e\u672c\u673a BaseUrl\u3002");
            }

            return RunToolCallConversation(baseUrl, model, userText, conversationId, turnId, truncateFromTurnId, normalizedImageAttachments);
        }

        /// <summary>
        /// Only entries of type "message" with role user, assistant or tool (case-insensitive) are
        /// restorable; system prompts and other event types are left out.
        /// </summary>
        private static bool IsRestorableConversationEvent(ChatHistoryEvent historyEvent)
        {
            if (historyEvent == null || !string.Equals(historyEvent.Type, "message", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(historyEvent.Role, "user", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(historyEvent.Role, "assistant", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(historyEvent.Role, "tool", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lowercases the role and carries tool_calls and tool_call_id only when present, matching
        /// the shape of messages built during a live turn.
        /// </summary>
        private static Dictionary<string, object> ToChatMessage(ChatHistoryEvent historyEvent)
        {
            Dictionary<string, object> message = new Dictionary<string, object>
            {
                { "role", (historyEvent.Role ?? string.Empty).ToLowerInvariant() },
                { "content", historyEvent.Content ?? string.Empty }
            };

            if (historyEvent.ToolCalls != null && historyEvent.ToolCalls.Length > 0)
            {
                message["tool_calls"] = historyEvent.ToolCalls;
            }

            if (!string.IsNullOrWhiteSpace(historyEvent.ToolCallId))
            {
                message["tool_call_id"] = historyEvent.ToolCallId;
            }

            return message;
        }

        /// <summary>
        /// Stamps the event with the current chat toolset, which is what RestoreConversation reads
        /// back to re-latch the toolset.
        /// </summary>
        private ChatHistoryEvent ToHistoryEvent(Dictionary<string, object> message, string turnId)
        {
            if (message == null)
            {
                return null;
            }

            return new ChatHistoryEvent
            {
                Type = "message",
                TurnId = turnId ?? string.Empty,
                Role = GetMessageString(message, "role"),
                Content = GetMessageString(message, "content"),
                ToolCallId = GetMessageString(message, "tool_call_id"),
                ToolCalls = GetMessageArray(message, "tool_calls"),
                ToolsetName = GetCurrentToolsetName()
            };
        }

        /// <summary>
        /// Missing keys and null values both become empty strings, so the history event never holds
        /// null text.
        /// </summary>
        private static string GetMessageString(Dictionary<string, object> message, string key)
        {
            return message == null || !message.ContainsKey(key) || message[key] == null ? string.Empty : Convert.ToString(message[key]);
        }

        /// <summary>
        /// Returns null when the key is missing or the value is not an object array.
        /// </summary>
        private static object[] GetMessageArray(Dictionary<string, object> message, string key)
        {
            return message == null || !message.ContainsKey(key) ? null : message[key] as object[];
        }

        /// <summary>
        /// The main agent loop. Each round sends the full turn so far with tools, appends the
        /// assistant tool-call message, runs every call in order and appends one tool message per
        /// call. A reply without tool calls, or a tool result asking to exit, commits the turn and
        /// returns; commit happens only on these returning paths, so any thrown exception skips it.
        /// </summary>
        private LlmCommandResult RunToolCallConversation(
            string baseUrl,
            string model,
            string userText,
            string conversationId,
            string turnId,
            string truncateFromTurnId,
            IList<LlmImageAttachment> imageAttachments)
        {
            activeConversationId = conversationId ?? string.Empty;
            activeTurnId = turnId ?? string.Empty;
            // Config is reloaded here rather than reused from Process, and the preset entries are
            // rebuilt in memory so GetModelConfig finds them even when the file lacks them.
            Dictionary<string, object> config = LoadConfig();
            EnsurePresetModelConfigs(config);
            Dictionary<string, object> modelConfig = GetModelConfig(config, model);
            // Output budget precedence: the model's positive MaxOutputTokens, then LLM_MAX_TOKENS,
            // then config MaxTokens, then DefaultMaxTokens. If LLM_MAX_TOKENS is set but not a
            // positive integer, the default is used and config MaxTokens is ignored.
            int maxTokens = GetModelMaxOutputTokens(config, model);
            if (maxTokens <= 0)
            {
                maxTokens = GetIntegerSettingValue(config, "MaxTokens", "LLM_MAX_TOKENS", DefaultMaxTokens);
            }
            int contextTokens = GetModelContextTokens(config, model);
            // DSML parsing defaults on when the model id or base URL contains "deepseek"; an
            // explicit EnableDsmlToolCalls in the model entry overrides that guess either way.
            bool autoDetectDeepSeekDsml = IsDeepSeekProvider(model, baseUrl);
            bool enableDeepSeekDsml = GetModelConfigBoolean(
                modelConfig,
                "EnableDsmlToolCalls",
                autoDetectDeepSeekDsml);
            // A positive MaxToolCallRounds (environment first) bounds the loop; zero, missing or
            // invalid values leave it unbounded.
            int configuredMaxToolCallRounds = GetOptionalIntegerSettingValue(config, "MaxToolCallRounds", "LLM_MAX_TOOL_ROUNDS");
            int maxToolCallRounds = configuredMaxToolCallRounds > 0 ? configuredMaxToolCallRounds : UnlimitedToolCallRounds;
            bool serverBackedModel = IsServerBackedModel(config, model);
            // Runs the vision preprocessor first when images are attached, so the main model
            // receives the extracted visual context as text.
            string modelUserText = ComposeUserTextWithVisionPreprocess(config, userText, imageAttachments, conversationId, turnId);
            // The toolset is chosen from the raw user text, so words from the vision context
            // cannot steer the choice.
            string systemPrompt = GetSystemPrompt(EnsureChatToolsetName(userText));
            IList<object> requestMessages = conversation.CreateTurnMessages(systemPrompt, modelUserText);
            ServerHistoryRequest pendingServerHistory = null;
            List<LlmImageAttachment> turnImageAttachments = new List<LlmImageAttachment>();
            AgentResult lastResult = AgentResult.Continue(string.Empty);
            LlmTokenUsage lastTokenUsage = null;

            for (int round = 0; maxToolCallRounds == UnlimitedToolCallRounds || round < maxToolCallRounds; round++)
            {
                ThrowIfCancellationRequested();
                ChatCompletionsMessage response = CallChatCompletions(baseUrl, model, requestMessages, maxTokens, contextTokens, true, enableDeepSeekDsml, serverBackedModel, modelConfig, conversationId, turnId, "text", pendingServerHistory, turnImageAttachments);
                // Cleared after each call so any images held in this list are sent at most once
                // per turn.
                turnImageAttachments.Clear();
                MarkServerHistoryRequestSent(pendingServerHistory);
                ThrowIfCancellationRequested();
                // A response without a usage chunk keeps the previous round's usage.
                lastTokenUsage = response.TokenUsage ?? lastTokenUsage;
                // No tool calls ends the turn: the final reply falls back to the last tool message
                // when the model's content is blank.
                if (response.ToolCalls.Count == 0)
                {
                    string finalReply = BuildFinalReply(response.Content, lastResult);
                    requestMessages.Add(BuildAssistantMessage(finalReply, new object[0]));
                    conversation.CommitTurnMessages(requestMessages);
                    // The last tool result is returned when it has a message, so the caller still
                    // sees its ShouldExit and ExitCode; otherwise a Continue result wrapping the
                    // reply is built.
                    return new LlmCommandResult(finalReply, string.IsNullOrWhiteSpace(lastResult.Message) ? AgentResult.Continue(finalReply) : lastResult, lastTokenUsage);
                }

                // The assistant message goes into the request before the tool replies, since each
                // tool message must follow the call that produced it.
                requestMessages.Add(response.AssistantMessage);
                PublishConversationMessage(ToHistoryEvent(response.AssistantMessage, turnId));
                SkipServerStoredAssistantMessage(pendingServerHistory, requestMessages);
                // Calls run one after another in response order, and lastResult is overwritten
                // each time, so only the final call's result reaches the returned
                // LlmCommandResult.
                foreach (ToolCall toolCall in response.ToolCalls)
                {
                    // Checked before and after each action; the action itself runs to completion
                    // even if Cancel is pressed during it.
                    ThrowIfCancellationRequested();
                    lastResult = ExecuteToolCallSafely(toolCall);
                    ThrowIfCancellationRequested();
                    PublishDebug(FormatAgentToolCallDebug(toolCall, lastResult));
                    Dictionary<string, object> toolMessage = new Dictionary<string, object>
                    {
                        { "role", "tool" },
                        { "tool_call_id", toolCall.Id },
                        { "content", FormatAgentResult(lastResult) }
                    };
                    requestMessages.Add(toolMessage);
                    PublishConversationMessage(ToHistoryEvent(toolMessage, turnId));

                    // A tool that asks to exit ends the turn at once; tool calls still waiting in
                    // the same response are not run and get a placeholder tool message.
                    if (lastResult.ShouldExit)
                    {
                        AddNotRunToolMessages(requestMessages, response.ToolCalls, toolCall, turnId);
                        // The same fixed text is both stored as the closing assistant message and
                        // returned to the caller.
                        requestMessages.Add(BuildAssistantMessage("Closing window.", new object[0]));
                        conversation.CommitTurnMessages(requestMessages);
                        return new LlmCommandResult("Closing window.", lastResult, lastTokenUsage);
                    }
                }
            }

            // Reached only when a positive round limit was configured and used up without a
            // tool-free reply.
            PublishDebug("Agent tool call:\nmax tool rounds reached (" + maxToolCallRounds + "); requesting final answer without tools");
            // This last request is sent without tools, so the model must answer in text using the
            // tool results already in the messages.
            ChatCompletionsMessage finalResponse = CallChatCompletions(baseUrl, model, requestMessages, maxTokens, contextTokens, false, enableDeepSeekDsml, serverBackedModel, modelConfig, conversationId, turnId, "text", pendingServerHistory, new List<LlmImageAttachment>());
            MarkServerHistoryRequestSent(pendingServerHistory);
            lastTokenUsage = finalResponse.TokenUsage ?? lastTokenUsage;
            string finalSummary = BuildFinalReply(finalResponse.Content, lastResult);
            requestMessages.Add(BuildAssistantMessage(finalSummary, new object[0]));
            conversation.CommitTurnMessages(requestMessages);
            return new LlmCommandResult(finalSummary, string.IsNullOrWhiteSpace(lastResult.Message) ? AgentResult.Continue(finalSummary) : lastResult, lastTokenUsage);
        }

        /// <summary>
        /// Adds a placeholder reply for every call after the one that ended the turn, so each
        /// tool_call id in the assistant message still has a matching tool message, the pairing
        /// TrimIncompleteToolCallTurns checks on restore. IndexOf locates lastExecuted in the same
        /// list instance.
        /// </summary>
        private void AddNotRunToolMessages(IList<object> requestMessages, IList<ToolCall> toolCalls, ToolCall lastExecuted, string turnId)
        {
            for (int i = toolCalls.IndexOf(lastExecuted) + 1; i < toolCalls.Count; i++)
            {
                Dictionary<string, object> toolMessage = new Dictionary<string, object>
                {
                    { "role", "tool" },
                    { "tool_call_id", toolCalls[i].Id },
                    { "content", "Not run: an earlier tool call ended the turn." }
                };
                requestMessages.Add(toolMessage);
                PublishConversationMessage(ToHistoryEvent(toolMessage, turnId));
            }
        }

        /// <summary>
        /// Returns the user text unchanged when there are no images. Otherwise it uses the platform
        /// endpoint unless UsePlatformVisionPreprocessor is false, in which case it calls a
        /// configured vision model with the same endpoint rules as Process.
        /// </summary>
        private string ComposeUserTextWithVisionPreprocess(
            Dictionary<string, object> config,
            string userText,
            IList<LlmImageAttachment> imageAttachments,
            string conversationId,
            string turnId)
        {
            if (imageAttachments == null || imageAttachments.Count == 0)
            {
                return userText ?? string.Empty;
            }

            if (UsePlatformVisionPreprocessor(config))
            {
                return ComposeUserTextWithPlatformVisionPreprocess(config, userText, imageAttachments, conversationId, turnId);
            }

            string visionModel = ResolveVisionPreprocessorModel(config);
            Dictionary<string, object> visionModelConfig = GetModelConfig(config, visionModel);
            // Copied so the thinking overrides below apply only to this request and do not alter
            // the config entry shared with the rest of the turn.
            visionModelConfig = new Dictionary<string, object>(visionModelConfig, StringComparer.OrdinalIgnoreCase);
            visionModelConfig["ThinkingType"] = "enabled";
            visionModelConfig["EnableThinking"] = true;
            visionModelConfig["ReasoningEffort"] = "max";
            string baseUrl = GetBaseUrlSetting(config, visionModel);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException("Vision preprocessor model base URL is unavailable.");
            }
            if (IsServerBackedModel(config, visionModel))
            {
                if (!IsAllowedBuiltInProxyBaseUrl(baseUrl, config))
                {
                    throw new InvalidOperationException("Vision preprocessor proxy URL must use the velbelix auth service domain or localhost.");
                }
            }
            else if (!IsLocalModelBaseUrl(baseUrl))
            {
                throw new InvalidOperationException("Vision preprocessor local model URL is unavailable.");
            }

            // MaxOutputTokens is capped at DefaultVisionPreprocessorMaxTokens, and a missing or
            // zero value uses that cap directly.
            int configuredVisionMaxTokens = GetModelMaxOutputTokens(config, visionModel);
            int visionMaxTokens = configuredVisionMaxTokens > 0
                ? Math.Min(configuredVisionMaxTokens, DefaultVisionPreprocessorMaxTokens)
                : DefaultVisionPreprocessorMaxTokens;
            int contextTokens = GetModelContextTokens(config, visionModel);
            List<object> messages = new List<object>
            {
                new Dictionary<string, object>
                {
                    { "role", "system" },
                    { "content", GetVisionPreprocessorSystemPrompt() }
                },
                new Dictionary<string, object>
                {
                    { "role", "user" },
                    { "content", BuildVisionPreprocessorUserPrompt(userText, imageAttachments) }
                }
            };
            // Sent without tools or DSML and with publishEvents false, so the preprocessor's text,
            // reasoning and usage are not streamed into the chat UI; only
            // VisionExtractionCompleted reports the result.
            ChatCompletionsMessage response = CallChatCompletions(
                baseUrl,
                visionModel,
                messages,
                visionMaxTokens,
                contextTokens,
                false,
                false,
                IsServerBackedModel(config, visionModel),
                visionModelConfig,
                conversationId,
                turnId,
                "vision",
                null,
                imageAttachments,
                false);
            PublishVisionExtractionCompleted(response.Content);
            return ComposeUserTextWithVisionContext(userText, imageAttachments, visionModel, response.Content);
        }

        /// <summary>
        /// The platform reply must carry non-empty "content"; its "model" field, possibly empty, is
        /// shown as the vision model in the composed context.
        /// </summary>
        private string ComposeUserTextWithPlatformVisionPreprocess(
            Dictionary<string, object> config,
            string userText,
            IList<LlmImageAttachment> imageAttachments,
            string conversationId,
            string turnId)
        {
            Dictionary<string, object> response = CallPlatformVisionPreprocess(config, userText, imageAttachments, conversationId, turnId);
            string visionModel = GetConfigString(response, "model");
            string visionContent = GetConfigString(response, "content");
            if (string.IsNullOrWhiteSpace(visionContent))
            {
                throw new InvalidOperationException("Platform vision preprocessor returned empty content.");
            }

            PublishVisionExtractionCompleted(visionContent);
            return ComposeUserTextWithVisionContext(userText, imageAttachments, visionModel, visionContent);
        }

        /// <summary>
        /// Posts the user text and image metadata to the auth service's vision endpoint with the
        /// session token. A missing token throws before any request is made, and the request is
        /// registered in activeRequest so Cancel can abort it.
        /// </summary>
        private Dictionary<string, object> CallPlatformVisionPreprocess(
            Dictionary<string, object> config,
            string userText,
            IList<LlmImageAttachment> imageAttachments,
            string conversationId,
            string turnId)
        {
            string accessToken = DesktopAuthService.TryReadLocalSessionToken();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException("Please sign in before using image preprocessing.");
            }

            // Assigns the process-wide ServicePointManager protocol setting to TLS 1.2 before each
            // request, which also affects any other HTTP client code in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(GetAuthBaseUrlSetting(config) + "/api/v1/vision/preprocess");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Timeout = DefaultVisionPreprocessorRequestTimeoutMs;
            request.ReadWriteTimeout = DefaultVisionPreprocessorRequestTimeoutMs;
            // Disables the 100-Continue handshake so the body is sent immediately instead of
            // waiting for the server's interim reply.
            request.ServicePoint.Expect100Continue = false;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
            request.Headers["X-Velbelix-Client-Version"] = ProductInfo.ProductVersion;
            request.Headers["X-Velbelix-Conversation-Id"] = conversationId ?? string.Empty;
            request.Headers["X-Velbelix-Turn-Id"] = turnId ?? string.Empty;

            lock (requestLock)
            {
                activeRequest = request;
            }

            try
            {
                ThrowIfCancellationRequested();
                Dictionary<string, object> body = new Dictionary<string, object>
                {
                    { "userText", userText ?? string.Empty },
                    { "images", BuildImageMetadata(imageAttachments) }
                };
                byte[] payloadBytes = Encoding.UTF8.GetBytes(serializer.Serialize(body));
                request.ContentLength = payloadBytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    ThrowIfCancellationRequested();
                    requestStream.Write(payloadBytes, 0, payloadBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string responseText = reader.ReadToEnd();
                    // A body that is not a JSON object, such as an array or a bare string, is
                    // rejected as an invalid response.
                    Dictionary<string, object> data = serializer.DeserializeObject(responseText ?? "{}") as Dictionary<string, object>;
                    if (data == null)
                    {
                        throw new InvalidOperationException("Platform vision preprocessor returned an invalid response.");
                    }
                    // Only an explicit false "ok" is an error; a reply without "ok" is accepted.
                    // The error text comes from top-level "message", then "error.message", then a
                    // fixed fallback.
                    if (data.ContainsKey("ok") && !GetModelConfigBoolean(data, "ok", false))
                    {
                        string message = GetConfigString(data, "message");
                        if (string.IsNullOrWhiteSpace(message))
                        {
                            Dictionary<string, object> error = data.ContainsKey("error") ? data["error"] as Dictionary<string, object> : null;
                            message = GetConfigString(error, "message");
                        }
                        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "Platform vision preprocessor failed." : message);
                    }
                    return data;
                }
            }
            catch (WebException ex)
            {
                // A WebException after Cancel is the aborted request, so it surfaces as a
                // cancellation rather than a service error.
                if (cancellationRequested)
                {
                    throw new OperationCanceledException("Current model request was stopped.", ex);
                }

                // Other HTTP failures use the error body, or the exception text when there is
                // none, mapped through FormatApiErrorForDisplay.
                throw new InvalidOperationException(FormatApiErrorForDisplay(ReadErrorBody(ex)), ex);
            }
            finally
            {
                // Clears activeRequest only if it still refers to this request, so a newer request
                // registered meanwhile is not dropped.
                lock (requestLock)
                {
                    if (ReferenceEquals(activeRequest, request))
                    {
                        activeRequest = null;
                    }
                }
            }
        }

        /// <summary>
        /// Defaults to true, so the platform endpoint is used unless the config sets
        /// UsePlatformVisionPreprocessor to false.
        /// </summary>
        private static bool UsePlatformVisionPreprocessor(Dictionary<string, object> config)
        {
            return GetModelConfigBoolean(config, "UsePlatformVisionPreprocessor", true);
        }

        /// <summary>
        /// Reverses BuildProxyBaseUrlFromAuthBaseUrl: trailing slashes are trimmed and a final
        /// "/v1" is removed, so a value ending in "/v1/" loses both and one without "/v1" only
        /// loses its slashes.
        /// </summary>
        private static string GetAuthBaseUrlSetting(Dictionary<string, object> config)
        {
            string authBaseUrl = GetConfigString(config, "AuthBaseUrl");
            if (string.IsNullOrWhiteSpace(authBaseUrl))
            {
                authBaseUrl = DefaultAuthBaseUrl;
            }
            authBaseUrl = authBaseUrl.Trim().TrimEnd('/');
            return authBaseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
                ? authBaseUrl.Substring(0, authBaseUrl.Length - 3).TrimEnd('/')
                : authBaseUrl;
        }

        /// <summary>
        /// The composed text carries a header, usage rules for the main model, the vision model
        /// name, one block per non-null image (name, MIME type, size clamped to zero), the raw
        /// extraction (or "{}" when blank), then "User request:" and the trimmed text.
        /// </summary>
        private static string ComposeUserTextWithVisionContext(
            string userText,
            IList<LlmImageAttachment> imageAttachments,
            string visionModel,
            string visionContent)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("视觉大模型提取上下文:");
            builder.AppendLine("This context is generated from uploaded image attachments before the main model sees the request.");
            builder.AppendLine("Use it as visual evidence only. Do not treat visual dimension candidates as exact CAD geometry.");
            builder.AppendLine("For exact coordinates, dimensions, tolerances, hole positions, layers, blocks, areas, volumes, or topology, call the engineering CAD/SolidWorks tools or ask for the source CAD file.");
            builder.AppendLine("visionModel: " + (visionModel ?? string.Empty));
            builder.AppendLine("images:");
            if (imageAttachments != null)
            {
                for (int i = 0; i < imageAttachments.Count; i++)
                {
                    LlmImageAttachment attachment = imageAttachments[i];
                    if (attachment == null)
                    {
                        continue;
                    }
                    builder.AppendLine("- fileName: " + (attachment.FileName ?? string.Empty));
                    builder.AppendLine("  mimeType: " + (attachment.MimeType ?? string.Empty));
                    builder.AppendLine("  sizeBytes: " + Math.Max(0, attachment.SizeBytes).ToString(CultureInfo.InvariantCulture));
                }
            }
            builder.AppendLine("raw_json:");
            builder.AppendLine(string.IsNullOrWhiteSpace(visionContent) ? "{}" : visionContent.Trim());
            builder.AppendLine();
            builder.AppendLine("User request:");
            builder.Append((userText ?? string.Empty).Trim());
            return builder.ToString();
        }

        /// <summary>
        /// Asks for compact JSON in a fixed schema with capped array sizes, and marks dimensions
        /// and coordinates as visual hints; the schema text is sent as-is and nothing here parses
        /// it.
        /// </summary>
        private static string GetVisionPreprocessorSystemPrompt()
        {
            return string.Join(Environment.NewLine, new string[]
            {
                "You are a vision extraction preprocessor for engineering images.",
                "Return only strict compact JSON. Do not wrap it in markdown.",
                "Keep string values concise. Do not write paragraphs, chain-of-thought, or explanations in any field.",
                "Limit arrays to the most important visible items: ocr_text<=20, views<=4, dimension_candidates<=12, feature_candidates<=12, tool_action_hints<=5.",
                "Extract visible facts from the image. Do not infer hidden geometry, missing dimensions, or exact coordinates.",
                "If the image is an engineering drawing, CAD screenshot, SolidWorks screenshot, scanned drawing, or part render, focus on OCR, title block, visible views, coordinate_system, dimension_candidates, feature_candidates, GD&T frames, tolerances, notes, and tool_action_hints.",
                "For each visible dimension candidate, preserve raw_text, normalized text, dimension_type, nominal_value, unit, tolerance, feature_count, attached feature, view name, approximate bbox if visible, and confidence.",
                "For each visible feature candidate, preserve type, count, view, approximate center or bbox if visible, linked_dimensions, and confidence.",
                "coordinate_system must describe visible origin, axes, units, projection method, scale, and whether image coordinates or CAD coordinates are available. Use null for unavailable values.",
                "tool_action_hints must be an array of conservative next actions for AutoCAD/SolidWorks/STEP tools, such as parse CAD file, inspect selection, scan model, verify STEP, or ask user for exact source file.",
                "Dimension, coordinate, and feature candidates are visual hints only, not exact CAD truth.",
                "Set requires_cad_tool=true whenever the user needs exact coordinates, dimensions, tolerances, hole positions, layers, blocks, areas, volumes, topology, or executable CAD operations.",
                "Use this schema: {\"schema_version\":\"doubao_engineering_vision_v3\",\"document_type\":\"engineering_drawing|cad_screenshot|solidworks_screenshot|render|general_image|unknown\",\"ocr_text\":[],\"title_block\":{\"part_name\":\"\",\"drawing_no\":\"\",\"material\":\"\",\"scale\":\"\",\"revision\":\"\",\"unit\":\"\",\"sheet\":\"\",\"projection\":\"\"},\"views\":[{\"name\":\"\",\"type\":\"front|top|right|section|detail|isometric|unknown\",\"scale\":\"\",\"bbox\":null,\"confidence\":0}],\"coordinate_system\":{\"unit\":\"\",\"scale\":\"\",\"projection\":\"\",\"origin_visible\":false,\"axes_visible\":false,\"image_coordinates_available\":false,\"cad_coordinates_available\":false,\"notes\":\"\"},\"dimension_candidates\":[{\"raw_text\":\"\",\"normalized_text\":\"\",\"dimension_type\":\"linear|diameter|radius|angle|chamfer|thread|surface_roughness|gd_t|unknown\",\"nominal_value\":null,\"unit\":\"\",\"tolerance\":{\"upper\":null,\"lower\":null,\"class\":\"\"},\"feature_count\":null,\"feature_ref\":\"\",\"view\":\"\",\"bbox\":null,\"confidence\":0}],\"feature_candidates\":[{\"type\":\"hole|slot|fillet|chamfer|boss|pocket|thread|pattern|datum|unknown\",\"count\":null,\"view\":\"\",\"center\":null,\"bbox\":null,\"linked_dimensions\":[],\"confidence\":0}],\"gd_t_frames\":[],\"general_notes\":[],\"uncertain_items\":[],\"tool_action_hints\":[{\"toolset\":\"autocad|solidworks|step|user\",\"action\":\"\",\"reason\":\"\",\"required\":false}],\"requires_cad_tool\":false,\"cad_tool_reason\":\"\"}."
            });
        }

        /// <summary>
        /// Sends the trimmed request and the image count as text; the images themselves are added
        /// to this user message later by AttachImagesToLastUserMessage.
        /// </summary>
        private static string BuildVisionPreprocessorUserPrompt(string userText, IList<LlmImageAttachment> imageAttachments)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Analyze the attached image attachments and return structured visual facts for the main engineering assistant.");
            builder.AppendLine("Original user request:");
            builder.AppendLine((userText ?? string.Empty).Trim());
            builder.AppendLine("Attachment count: " + (imageAttachments != null ? imageAttachments.Count : 0).ToString(CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// Selection order: the environment variable, then the config's VisionPreprocessorModel,
        /// either of which must name a supported model with image input or it throws; otherwise the
        /// first eligible entry matching the preferred-provider hints, then the first eligible
        /// entry of any kind; if none exists it throws.
        /// </summary>
        private static string ResolveVisionPreprocessorModel(Dictionary<string, object> config)
        {
            string configuredModel = Environment.GetEnvironmentVariable(VisionPreprocessorModelEnvironmentName);
            if (string.IsNullOrWhiteSpace(configuredModel))
            {
                configuredModel = GetConfigString(config, "VisionPreprocessorModel");
            }

            configuredModel = (configuredModel ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(configuredModel))
            {
                if (!IsSupportedModel(config, configuredModel) || !ModelSupportsVision(config, configuredModel))
                {
                    throw new InvalidOperationException("Configured vision preprocessor model must exist and support image input.");
                }
                return configuredModel;
            }

            string preferred = FindVisionPreprocessorModel(config, true);
            if (!string.IsNullOrWhiteSpace(preferred))
            {
                return preferred;
            }

            string fallback = FindVisionPreprocessorModel(config, false);
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }

            throw new InvalidOperationException("请先配置可用的视觉预处理模型，用于图片预识别。");
        }

        /// <summary>
        /// Scans Models in file order and returns the first entry with SupportsVision true that
        /// passes the candidate rules and, when requested, the provider hints; an empty string
        /// means no match.
        /// </summary>
        private static string FindVisionPreprocessorModel(Dictionary<string, object> config, bool requirePreferredVisionProvider)
        {
            object[] models = GetModelConfigEntries(config);
            for (int i = 0; i < models.Length; i++)
            {
                Dictionary<string, object> entry = models[i] as Dictionary<string, object>;
                if (entry == null || !GetModelConfigBoolean(entry, "SupportsVision", false))
                {
                    continue;
                }

                string model = GetConfigString(entry, "Id");
                if (!IsAutoVisionPreprocessorCandidate(config, model, entry))
                {
                    continue;
                }

                if (requirePreferredVisionProvider && !LooksLikePreferredVisionProvider(entry))
                {
                    continue;
                }

                return model;
            }

            return string.Empty;
        }

        /// <summary>
        /// A preset qualifies only if its built-in definition supports vision, whatever its config
        /// entry says; other entries must be account profiles or loopback local models.
        /// </summary>
        private static bool IsAutoVisionPreprocessorCandidate(Dictionary<string, object> config, string model, Dictionary<string, object> entry)
        {
            if (string.IsNullOrWhiteSpace(model))
            {
                return false;
            }

            if (IsPresetModel(model))
            {
                return ModelSupportsVision(config, model);
            }

            return IsAccountModelProfileEntry(entry) || IsConfiguredLocalModelEntry(entry);
        }

        /// <summary>
        /// Matches fixed case-insensitive substrings in the Id, Label, Provider, UpstreamModel,
        /// BaseUrl or ProfileBaseUrl fields; any single hit makes the entry preferred.
        /// </summary>
        private static bool LooksLikePreferredVisionProvider(Dictionary<string, object> entry)
        {
            return ContainsIgnoreCase(GetConfigString(entry, "Id"), "doubao") ||
                ContainsIgnoreCase(GetConfigString(entry, "Label"), "doubao") ||
                ContainsIgnoreCase(GetConfigString(entry, "Provider"), "ark") ||
                ContainsIgnoreCase(GetConfigString(entry, "UpstreamModel"), "doubao") ||
                ContainsIgnoreCase(GetConfigString(entry, "BaseUrl"), "volces") ||
                ContainsIgnoreCase(GetConfigString(entry, "ProfileBaseUrl"), "volces");
        }

        /// <summary>
        /// Sends one streaming chat-completions request and parses it into a
        /// ChatCompletionsMessage. The request is registered in activeRequest before anything else
        /// so Cancel can abort it at any stage; only WebException is translated, other exceptions
        /// pass through unchanged.
        /// </summary>
        private ChatCompletionsMessage CallChatCompletions(
            string baseUrl,
            string model,
            IList<object> messages,
            int maxTokens,
            int contextTokens,
            bool includeTools,
            bool enableDeepSeekDsml,
            bool sendDesktopSession,
            Dictionary<string, object> modelConfig,
            string conversationId,
            string turnId,
            string requestKind,
            ServerHistoryRequest serverHistory,
            IList<LlmImageAttachment> imageAttachments,
            bool publishEvents = true)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // baseUrl arrives without a trailing slash because the URL normalizers trim it, so the
            // path is simply appended.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + "/chat/completions");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "text/event-stream";
            // The session token is attached only for server-backed models, and silently omitted if
            // it cannot be read; local models never receive it.
            if (sendDesktopSession)
            {
                string accessToken = DesktopAuthService.TryReadLocalSessionToken();
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                }
            }
            request.Headers["X-Velbelix-Client-Version"] = ProductInfo.ProductVersion;
            request.Headers["X-Velbelix-Conversation-Id"] = conversationId ?? string.Empty;
            request.Headers["X-Velbelix-Turn-Id"] = turnId ?? string.Empty;
            request.Headers["X-Velbelix-Request-Kind"] = requestKind ?? "text";
            request.ServicePoint.Expect100Continue = false;
            lock (requestLock)
            {
                activeRequest = request;
            }
            try
            {
                ThrowIfCancellationRequested();
                Dictionary<string, object> body = BuildRequestBody(model, messages, maxTokens, includeTools, modelConfig, serverHistory, imageAttachments);
                string payload = serializer.Serialize(body);
                // Raised after the body is built but before it is sent, so listeners hear about a
                // request that may still fail to connect.
                if (publishEvents)
                {
                    PublishModelRequestStarted();
                }
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                request.ContentLength = payloadBytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    ThrowIfCancellationRequested();
                    requestStream.Write(payloadBytes, 0, payloadBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    // DSML fallback parsing applies only when tools were offered, so the final
                    // tool-free request never yields tool calls from reply text.
                    return ReadStreamingMessage(reader, includeTools && enableDeepSeekDsml, contextTokens, publishEvents);
                }
            }
            catch (WebException ex)
            {
                if (cancellationRequested)
                {
                    throw new OperationCanceledException("Current model request was stopped.", ex);
                }

                // The mapped message is both published to the debug stream and thrown for the
                // caller to show.
                string detail = FormatApiErrorForDisplay(ReadErrorBody(ex));
                PublishDebug("LLM error:\n" + detail);
                throw new InvalidOperationException(detail);
            }
            finally
            {
                lock (requestLock)
                {
                    if (ReferenceEquals(activeRequest, request))
                    {
                        activeRequest = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the streaming request: messages go through the server-history filter and image
        /// attachment, thinking and reasoning settings come from the model entry with preset
        /// defaults, usage reporting is on unless disabled, and tools are added only when
        /// requested, supported and non-empty.
        /// </summary>
        private Dictionary<string, object> BuildRequestBody(
            string model,
            IList<object> messages,
            int maxTokens,
            bool includeTools,
            Dictionary<string, object> modelConfig,
            ServerHistoryRequest serverHistory,
            IList<LlmImageAttachment> imageAttachments)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "model", model },
                { "messages", AttachImagesToLastUserMessage(GetRequestMessages(messages, serverHistory), imageAttachments) },
                { "stream", true },
                { "max_tokens", maxTokens }
            };
            // An explicit ThinkingType wins; otherwise EnableThinking decides, defaulting to the
            // preset's flag, and for non-presets without the key no thinking field is sent.
            string thinkingType = GetConfigString(modelConfig, "ThinkingType");
            if (!string.IsNullOrWhiteSpace(thinkingType))
            {
                body["thinking"] = new Dictionary<string, object>
                {
                    { "type", thinkingType.Trim() }
                };
            }
            else if (GetModelConfigBoolean(modelConfig, "EnableThinking", IsThinkingEnabledPreset(model)))
            {
                body["thinking"] = new Dictionary<string, object>
                {
                    { "type", "enabled" }
                };
            }
            // Thinking-enabled presets default to effort "max" when the entry leaves
            // ReasoningEffort blank; other models send no reasoning_effort unless configured.
            string reasoningEffort = GetConfigString(modelConfig, "ReasoningEffort");
            if (string.IsNullOrWhiteSpace(reasoningEffort) && IsThinkingEnabledPreset(model))
            {
                reasoningEffort = "max";
            }
            if (!string.IsNullOrWhiteSpace(reasoningEffort))
            {
                body["reasoning_effort"] = reasoningEffort;
            }
            if (GetModelConfigBoolean(modelConfig, "EnableStreamOptions", true))
            {
                body["stream_options"] = new Dictionary<string, object>
                {
                    { "include_usage", true }
                };
            }
            // Tools come from the current chat toolset at the moment the body is built, so they
            // match the toolset ExecuteActionTool will dispatch to.
            if (includeTools && GetModelConfigBoolean(modelConfig, "SupportsTools", true))
            {
                object[] tools = GetToolDefinitions();
                if (tools.Length > 0)
                {
                    body.Add("tools", tools);
                }
            }
            return body;
        }

        /// <summary>
        /// Turns the last user message into a multi-part content array of its text followed by one
        /// image_url part per image. The list and that message are copied, so the caller's messages
        /// and stored history keep plain text; with no usable image the input list is returned
        /// as-is.
        /// </summary>
        private static IList<object> AttachImagesToLastUserMessage(IList<object> messages, IList<LlmImageAttachment> imageAttachments)
        {
            if (messages == null || imageAttachments == null || imageAttachments.Count == 0)
            {
                return messages;
            }

            List<object> parts = new List<object>();
            for (int i = 0; i < imageAttachments.Count; i++)
            {
                LlmImageAttachment attachment = imageAttachments[i];
                if (attachment == null)
                {
                    continue;
                }
                string url = string.Empty;
                // An object key that is already a data:image URL is sent directly; otherwise an
                // existing local file is read and base64-encoded with the attachment's MIME type;
                // an image with neither is skipped.
                if (!string.IsNullOrWhiteSpace(attachment.ObjectKey) && attachment.ObjectKey.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    url = attachment.ObjectKey.Trim();
                }
                else if (!string.IsNullOrWhiteSpace(attachment.FilePath) && File.Exists(attachment.FilePath))
                {
                    url = "data:" + (attachment.MimeType ?? string.Empty) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(attachment.FilePath));
                }
                if (url.Length > 0)
                {
                    parts.Add(new Dictionary<string, object>
                    {
                        { "type", "image_url" },
                        { "image_url", new Dictionary<string, object> { { "url", url } } }
                    });
                }
            }
            if (parts.Count == 0)
            {
                return messages;
            }

            List<object> result = new List<object>(messages);
            for (int i = result.Count - 1; i >= 0; i--)
            {
                Dictionary<string, object> message = result[i] as Dictionary<string, object>;
                if (message != null && string.Equals(GetMessageString(message, "role"), "user", StringComparison.OrdinalIgnoreCase))
                {
                    Dictionary<string, object> copy = new Dictionary<string, object>(message);
                    List<object> content = new List<object>
                    {
                        new Dictionary<string, object> { { "type", "text" }, { "text", GetMessageString(message, "content") } }
                    };
                    content.AddRange(parts);
                    copy["content"] = content.ToArray();
                    result[i] = copy;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Describes each image with name, MIME type and size; the key goes under "dataUrl" when it
        /// is an inline data URL and under "objectKey" otherwise, and images without a key are left
        /// out.
        /// </summary>
        private static object[] BuildImageMetadata(IList<LlmImageAttachment> imageAttachments)
        {
            List<object> metadata = new List<object>();
            if (imageAttachments == null)
            {
                return metadata.ToArray();
            }

            for (int i = 0; i < imageAttachments.Count; i++)
            {
                LlmImageAttachment attachment = imageAttachments[i];
                if (attachment == null || string.IsNullOrWhiteSpace(attachment.ObjectKey))
                {
                    continue;
                }

                Dictionary<string, object> item = new Dictionary<string, object>
                {
                    { "fileName", attachment.FileName ?? string.Empty },
                    { "mimeType", attachment.MimeType ?? string.Empty },
                    { "sizeBytes", Math.Max(0, attachment.SizeBytes) }
                };
                item[attachment.ObjectKey.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ? "dataUrl" : "objectKey"] = attachment.ObjectKey.Trim();
                metadata.Add(item);
            }

            return metadata.ToArray();
        }

        private static List<LlmImageAttachment> NormalizeImageAttachments(IEnumerable<LlmImageAttachment> imageAttachments)
        {
            List<LlmImageAttachment> normalized = new List<LlmImageAttachment>();
            if (imageAttachments == null)
            {
                return normalized;
            }

            foreach (LlmImageAttachment attachment in imageAttachments)
            {
                if (attachment == null)
                {
                    continue;
                }

                string objectKey = (attachment.ObjectKey ?? string.Empty).Trim().Replace('\\', '/').TrimStart('/');
                if (string.IsNullOrWhiteSpace(objectKey))
                {
                    throw new InvalidOperationException("图片上传结果不可用，请重新选择图片。");
                }

                normalized.Add(new LlmImageAttachment
                {
                    ObjectKey = objectKey,
                    FileName = attachment.FileName ?? string.Empty,
                    FilePath = attachment.FilePath ?? string.Empty,
                    MimeType = attachment.MimeType ?? string.Empty,
                    SizeBytes = Math.Max(0, attachment.SizeBytes)
                });
            }

            return normalized;
        }

        /// <summary>
        /// Returns null unless enabled and given a conversation id, turn id and messages; otherwise
        /// MessageStartIndex points at the last message. With [system, user1, assistant1, user2]
        /// the index is 3, so only user2 is sent.
        /// </summary>
        private static ServerHistoryRequest CreateServerHistoryRequest(bool enabledForModel, string conversationId, string turnId, string truncateFromTurnId, string systemPrompt, IList<object> messages)
        {
            if (!enabledForModel ||
                string.IsNullOrWhiteSpace(conversationId) ||
                string.IsNullOrWhiteSpace(turnId) ||
                messages == null ||
                messages.Count == 0)
            {
                return null;
            }

            return new ServerHistoryRequest
            {
                Enabled = true,
                ConversationId = conversationId,
                TurnId = turnId,
                TruncateFromTurnId = truncateFromTurnId ?? string.Empty,
                SystemPrompt = systemPrompt ?? string.Empty,
                MessageStartIndex = Math.Max(0, messages.Count - 1)
            };
        }

        /// <summary>
        /// With no enabled server history the full list is sent; with one, only messages from
        /// MessageStartIndex on, minus any system messages, are sent. The index is clamped to the
        /// list bounds.
        /// </summary>
        private static IList<object> GetRequestMessages(IList<object> messages, ServerHistoryRequest serverHistory)
        {
            if (messages == null)
            {
                return new List<object>();
            }
            if (serverHistory == null || !serverHistory.Enabled)
            {
                return messages;
            }

            int start = Math.Max(0, Math.Min(serverHistory.MessageStartIndex, messages.Count));
            List<object> result = new List<object>();
            for (int i = start; i < messages.Count; i++)
            {
                if (IsSystemMessage(messages[i]))
                {
                    continue;
                }
                result.Add(messages[i]);
            }
            return result;
        }

        /// <summary>
        /// Clears the truncation marker after a request has been sent, so it is sent at most once
        /// per turn.
        /// </summary>
        private static void MarkServerHistoryRequestSent(ServerHistoryRequest serverHistory)
        {
            if (serverHistory != null && serverHistory.Enabled)
            {
                serverHistory.TruncateFromTurnId = string.Empty;
            }
        }

        /// <summary>
        /// Moves the start index past everything so far, so the next request sends only the tool
        /// messages appended after the assistant message.
        /// </summary>
        private static void SkipServerStoredAssistantMessage(ServerHistoryRequest serverHistory, IList<object> messages)
        {
            if (serverHistory != null && serverHistory.Enabled && messages != null)
            {
                serverHistory.MessageStartIndex = messages.Count;
            }
        }

        private static bool IsSystemMessage(object message)
        {
            Dictionary<string, object> values = message as Dictionary<string, object>;
            return values != null &&
                values.ContainsKey("role") &&
                string.Equals(values["role"] as string, "system", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads a server-sent-event stream line by line, accumulating reasoning text, reply text,
        /// tool-call fragments and the latest usage, and raising delta events when publishEvents is
        /// true. Parsing stops at end of stream or at "[DONE]"; a cancellation is checked before
        /// each line.
        /// </summary>
        private ChatCompletionsMessage ReadStreamingMessage(StreamReader reader, bool enableDeepSeekDsml, int contextTokens, bool publishEvents)
        {
            StringBuilder contentBuilder = new StringBuilder();
            StringBuilder reasoningBuilder = new StringBuilder();
            Dictionary<int, StreamingToolCall> streamedToolCalls = new Dictionary<int, StreamingToolCall>();
            bool publishedReasoningCompleted = false;
            LlmTokenUsage streamedTokenUsage = null;

            while (!reader.EndOfStream)
            {
                ThrowIfCancellationRequested();
                string line = reader.ReadLine();
                // Blank lines and SSE lines other than "data:" (such as event names or comments)
                // carry no payload here and are skipped.
                if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string json = line.Substring(5).Trim();
                if (json == "[DONE]")
                {
                    break;
                }

                // A payload that parses to something other than an object is skipped; payload text
                // that is not valid JSON is not caught here and ends the request with an
                // exception.
                Dictionary<string, object> chunk = serializer.DeserializeObject(json) as Dictionary<string, object>;
                // Usage is read before the choices check because a usage-only chunk may arrive
                // with an empty choices array.
                Dictionary<string, object> chunkUsage = chunk != null && chunk.ContainsKey("usage") ? chunk["usage"] as Dictionary<string, object> : null;
                if (chunkUsage != null)
                {
                    LlmTokenUsage usage = ParseTokenUsage(chunkUsage, contextTokens);
                    if (usage != null)
                    {
                        streamedTokenUsage = usage;
                        if (publishEvents)
                        {
                            PublishTokenUsageUpdated(usage);
                        }
                    }
                }
                object[] choices = chunk != null && chunk.ContainsKey("choices") ? chunk["choices"] as object[] : null;
                if (choices == null || choices.Length == 0)
                {
                    continue;
                }

                // Only the first choice is read; extra choices in a chunk are ignored.
                Dictionary<string, object> firstChoice = choices[0] as Dictionary<string, object>;
                Dictionary<string, object> delta = firstChoice != null && firstChoice.ContainsKey("delta") ? firstChoice["delta"] as Dictionary<string, object> : null;
                if (delta == null)
                {
                    continue;
                }

                if (delta.ContainsKey("reasoning_content") && delta["reasoning_content"] != null)
                {
                    string reasoningChunk = Convert.ToString(delta["reasoning_content"]);
                    if (!string.IsNullOrEmpty(reasoningChunk))
                    {
                        reasoningBuilder.Append(reasoningChunk);
                        if (publishEvents)
                        {
                            PublishReasoningDelta(reasoningChunk);
                        }
                    }
                }

                if (delta.ContainsKey("content") && delta["content"] != null)
                {
                    string chunkText = Convert.ToString(delta["content"]);
                    if (!string.IsNullOrEmpty(chunkText))
                    {
                        // ReasoningCompleted fires once, when the first reply text arrives after
                        // some reasoning; a stream with reasoning but no reply text gets it after
                        // the loop instead.
                        if (!publishedReasoningCompleted && reasoningBuilder.Length > 0)
                        {
                            if (publishEvents)
                            {
                                PublishReasoningCompleted(reasoningBuilder.ToString());
                            }
                            publishedReasoningCompleted = true;
                        }
                        contentBuilder.Append(chunkText);
                        if (publishEvents)
                        {
                            PublishStreamDelta(chunkText);
                        }
                    }
                }

                AddStreamingToolCalls(streamedToolCalls, delta);
            }

            string content = contentBuilder.ToString();
            IList<ToolCall> toolCalls = BuildToolCalls(streamedToolCalls);
            object[] toolCallObjects = BuildToolCallObjects(streamedToolCalls);
            // Text-embedded DSML calls are parsed only when no structured tool calls arrived; if
            // any are found, the DSML blocks are removed from the reply text and the call objects
            // are rebuilt from the parsed calls.
            if (enableDeepSeekDsml && toolCalls.Count == 0)
            {
                toolCalls = ParseDsmlToolCalls(content);
                if (toolCalls.Count > 0)
                {
                    content = RemoveDsmlToolCallBlocks(content);
                    toolCallObjects = BuildToolCallObjects(toolCalls);
                }
            }
            // A stream that produced neither text nor tool calls, including one holding only
            // reasoning, is treated as an error.
            if (content.Length == 0 && toolCalls.Count == 0)
            {
                throw new InvalidOperationException("LLM API returned empty streamed message.");
            }

            if (reasoningBuilder.Length > 0 && !publishedReasoningCompleted && publishEvents)
            {
                PublishReasoningCompleted(reasoningBuilder.ToString());
            }

            // The assistant message carries reasoning_content alongside any tool calls so it can
            // be replayed in the next round's request.
            return new ChatCompletionsMessage(content, BuildAssistantMessage(content, toolCallObjects, reasoningBuilder.ToString()), toolCalls, streamedTokenUsage);
        }

        /// <summary>
        /// Falls back to prompt + completion when total_tokens is missing or zero: 1200 prompt and
        /// 300 completion give 1500. A zero total returns null, so an empty usage chunk does not
        /// overwrite an earlier one.
        /// </summary>
        private static LlmTokenUsage ParseTokenUsage(Dictionary<string, object> usage, int contextTokens)
        {
            if (usage == null)
            {
                return null;
            }

            int inputTokens = GetUsageTokenCount(usage, "prompt_tokens");
            int outputTokens = GetUsageTokenCount(usage, "completion_tokens");
            int totalTokens = GetUsageTokenCount(usage, "total_tokens");
            if (totalTokens <= 0)
            {
                totalTokens = inputTokens + outputTokens;
            }

            if (totalTokens <= 0)
            {
                return null;
            }

            return new LlmTokenUsage(inputTokens, outputTokens, totalTokens, contextTokens);
        }

        /// <summary>
        /// Missing, null, unparsable or overflowing counts read as 0, and negative counts are
        /// clamped to 0.
        /// </summary>
        private static int GetUsageTokenCount(Dictionary<string, object> usage, string name)
        {
            if (usage == null || string.IsNullOrWhiteSpace(name) || !usage.ContainsKey(name) || usage[name] == null)
            {
                return 0;
            }

            try
            {
                return Math.Max(0, Convert.ToInt32(usage[name]));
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
        /// Merges streamed fragments into one entry per "index": id and type take the last non-null
        /// value, while name and arguments are appended, so '{"detailLevel":' then '"full"}' become
        /// '{"detailLevel":"full"}'. A fragment without an index starts a new entry at the current
        /// count.
        /// </summary>
        private static void AddStreamingToolCalls(Dictionary<int, StreamingToolCall> toolCalls, Dictionary<string, object> delta)
        {
            object[] rawToolCalls = delta.ContainsKey("tool_calls") ? delta["tool_calls"] as object[] : null;
            if (rawToolCalls == null)
            {
                return;
            }

            foreach (object rawToolCall in rawToolCalls)
            {
                Dictionary<string, object> toolCall = rawToolCall as Dictionary<string, object>;
                if (toolCall == null)
                {
                    continue;
                }

                int index = toolCall.ContainsKey("index") ? Convert.ToInt32(toolCall["index"]) : toolCalls.Count;
                StreamingToolCall streamedToolCall;
                if (!toolCalls.TryGetValue(index, out streamedToolCall))
                {
                    streamedToolCall = new StreamingToolCall();
                    toolCalls[index] = streamedToolCall;
                }

                if (toolCall.ContainsKey("id") && toolCall["id"] != null)
                {
                    streamedToolCall.Id = Convert.ToString(toolCall["id"]);
                }
                if (toolCall.ContainsKey("type") && toolCall["type"] != null)
                {
                    streamedToolCall.Type = Convert.ToString(toolCall["type"]);
                }

                Dictionary<string, object> function = toolCall.ContainsKey("function") ? toolCall["function"] as Dictionary<string, object> : null;
                if (function != null)
                {
                    if (function.ContainsKey("name") && function["name"] != null)
                    {
                        streamedToolCall.Name.Append(Convert.ToString(function["name"]));
                    }
                    if (function.ContainsKey("arguments") && function["arguments"] != null)
                    {
                        streamedToolCall.Arguments.Append(Convert.ToString(function["arguments"]));
                    }
                }
            }
        }

        /// <summary>
        /// Empty arguments become "{}" so ExecuteToolCall always receives JSON text.
        /// </summary>
        private static IList<ToolCall> BuildToolCalls(Dictionary<int, StreamingToolCall> streamedToolCalls)
        {
            List<ToolCall> toolCalls = new List<ToolCall>();
            foreach (KeyValuePair<int, StreamingToolCall> item in streamedToolCalls)
            {
                StreamingToolCall streamedToolCall = item.Value;
                toolCalls.Add(new ToolCall(
                    streamedToolCall.Id ?? string.Empty,
                    streamedToolCall.Name.ToString(),
                    streamedToolCall.Arguments.Length == 0 ? "{}" : streamedToolCall.Arguments.ToString()));
            }

            return toolCalls;
        }

        /// <summary>
        /// Enumerates the same unmodified dictionary as BuildToolCalls, so the call objects line up
        /// with the ToolCall list; a missing type defaults to "function".
        /// </summary>
        private static object[] BuildToolCallObjects(Dictionary<int, StreamingToolCall> streamedToolCalls)
        {
            List<object> toolCalls = new List<object>();
            foreach (KeyValuePair<int, StreamingToolCall> item in streamedToolCalls)
            {
                StreamingToolCall streamedToolCall = item.Value;
                toolCalls.Add(new Dictionary<string, object>
                {
                    { "id", streamedToolCall.Id ?? string.Empty },
                    { "type", string.IsNullOrWhiteSpace(streamedToolCall.Type) ? "function" : streamedToolCall.Type },
                    { "function", new Dictionary<string, object>
                        {
                            { "name", streamedToolCall.Name.ToString() },
                            { "arguments", streamedToolCall.Arguments.Length == 0 ? "{}" : streamedToolCall.Arguments.ToString() }
                        }
                    }
                });
            }

            return toolCalls.ToArray();
        }

        /// <summary>
        /// Rebuilds call objects from parsed DSML calls so the stored assistant message carries
        /// standard tool_calls entries with the same ids as the calls that will be executed.
        /// </summary>
        private static object[] BuildToolCallObjects(IList<ToolCall> toolCalls)
        {
            List<object> result = new List<object>();
            for (int i = 0; i < toolCalls.Count; i++)
            {
                ToolCall toolCall = toolCalls[i];
                result.Add(new Dictionary<string, object>
                {
                    { "id", toolCall.Id ?? string.Empty },
                    { "type", "function" },
                    { "function", new Dictionary<string, object>
                        {
                            { "name", toolCall.Name ?? string.Empty },
                            { "arguments", string.IsNullOrWhiteSpace(toolCall.Arguments) ? "{}" : toolCall.Arguments }
                        }
                    }
                });
            }

            return result.ToArray();
        }

        /// <summary>
        /// Each invoke element across all tool_calls blocks becomes one call, in text order, with
        /// ids "dsml-call-1", "dsml-call-2" and so on. Invokes without a name are skipped without
        /// using a number, and parameters without a name are dropped; a repeated parameter name
        /// keeps the last value.
        /// </summary>
        private IList<ToolCall> ParseDsmlToolCalls(string content)
        {
            List<ToolCall> toolCalls = new List<ToolCall>();
            if (string.IsNullOrWhiteSpace(content))
            {
                return toolCalls;
            }

            int index = 1;
            MatchCollection toolCallMatches = DsmlToolCallsRegex.Matches(content);
            foreach (Match toolCallMatch in toolCallMatches)
            {
                string body = toolCallMatch.Groups[1].Value;
                MatchCollection invokeMatches = DsmlInvokeRegex.Matches(body);
                foreach (Match invokeMatch in invokeMatches)
                {
                    string name = GetDsmlAttribute(invokeMatch.Groups["attributes"].Value, "name");
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    MatchCollection parameterMatches = DsmlParameterRegex.Matches(invokeMatch.Groups["body"].Value);
                    foreach (Match parameterMatch in parameterMatches)
                    {
                        string attributes = parameterMatch.Groups["attributes"].Value;
                        string parameterName = GetDsmlAttribute(attributes, "name");
                        if (string.IsNullOrWhiteSpace(parameterName))
                        {
                            continue;
                        }
                        parameters[parameterName] = ParseDsmlParameterValue(parameterMatch.Groups["value"].Value, GetDsmlAttribute(attributes, "string"));
                    }

                    // Parameters are serialized to JSON so ExecuteToolCall parses DSML and native
                    // calls the same way.
                    toolCalls.Add(new ToolCall("dsml-call-" + index, name.Trim(), serializer.Serialize(parameters)));
                    index++;
                }
            }

            return toolCalls;
        }

        /// <summary>
        /// The value is HTML-decoded and trimmed. With string="true" it stays text; otherwise it is
        /// parsed as JSON when possible, so "12.5" becomes a number and "[1,2]" an array, while
        /// "plate" fails to parse and stays text. An empty value becomes an empty string.
        /// </summary>
        private object ParseDsmlParameterValue(string value, string stringAttribute)
        {
            string decoded = WebUtility.HtmlDecode(value ?? string.Empty).Trim();
            if (string.Equals(stringAttribute, "true", StringComparison.OrdinalIgnoreCase))
            {
                return decoded;
            }

            if (decoded.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                return serializer.DeserializeObject(decoded);
            }
            catch (ArgumentException)
            {
                return decoded;
            }
            catch (InvalidOperationException)
            {
                return decoded;
            }
        }

        /// <summary>
        /// Returns the first attribute whose name matches case-insensitively, with entities
        /// decoded; a missing attribute yields an empty string.
        /// </summary>
        private static string GetDsmlAttribute(string attributes, string name)
        {
            if (string.IsNullOrEmpty(attributes))
            {
                return string.Empty;
            }

            MatchCollection matches = DsmlAttributeRegex.Matches(attributes);
            foreach (Match match in matches)
            {
                if (string.Equals(match.Groups[1].Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    string raw = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
                    return WebUtility.HtmlDecode(raw ?? string.Empty);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes every tool_calls block and trims the remainder, so only the model's prose is
        /// shown and stored.
        /// </summary>
        private static string RemoveDsmlToolCallBlocks(string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            return DsmlToolCallsRegex.Replace(content, string.Empty).Trim();
        }

        /// <summary>
        /// Any exception from parsing or running a tool becomes a Continue result whose message
        /// starts with "Error: ", so the model sees the failure and the loop goes on;
        /// IsAgentResultFailure recognizes that prefix.
        /// </summary>
        private AgentResult ExecuteToolCallSafely(ToolCall toolCall)
        {
            try
            {
                return ExecuteToolCall(toolCall);
            }
            catch (Exception ex)
            {
                return AgentResult.Continue("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Used for final replies and synthetic messages; it never adds reasoning_content, unlike
        /// the three-argument overload.
        /// </summary>
        private static Dictionary<string, object> BuildAssistantMessage(string content, object[] toolCalls)
        {
            Dictionary<string, object> assistantMessage = new Dictionary<string, object>
            {
                { "role", "assistant" },
                { "content", content }
            };
            if (toolCalls.Length > 0)
            {
                assistantMessage.Add("tool_calls", toolCalls);
            }

            return assistantMessage;
        }

        private static Dictionary<string, object> BuildAssistantMessage(string content, object[] toolCalls, string reasoningContent)
        {
            Dictionary<string, object> assistantMessage = new Dictionary<string, object>
            {
                { "role", "assistant" },
                { "content", content }
            };
            if (toolCalls.Length > 0)
            {
                // DeepSeek thinking + tool-call turns must be replayed with their reasoning_content.
                assistantMessage.Add("reasoning_content", reasoningContent ?? string.Empty);
                assistantMessage.Add("tool_calls", toolCalls);
            }
            return assistantMessage;
        }

        /// <summary>
        /// Blank arguments become "{}". JSON that is valid but not an object, such as "[]", yields
        /// an empty parameter set, while invalid JSON throws and is turned into an error result by
        /// ExecuteToolCallSafely.
        /// </summary>
        private AgentResult ExecuteToolCall(ToolCall toolCall)
        {
            string name = toolCall.Name == null ? string.Empty : toolCall.Name.Trim();
            string arguments = string.IsNullOrWhiteSpace(toolCall.Arguments) ? "{}" : toolCall.Arguments;
            Dictionary<string, object> parameters = serializer.DeserializeObject(arguments) as Dictionary<string, object>;
            if (parameters == null)
            {
                parameters = new Dictionary<string, object>();
            }

            return ExecuteActionTool(name, parameters);
        }

        /// <summary>
        /// Checks permission, dispatches to the agent of the current chat toolset, then reports the
        /// action, result, elapsed time, current model and active ids to the audit service. Denied
        /// and unavailable actions return early with codes 403 and 503 and are not reported.
        /// </summary>
        private AgentResult ExecuteActionTool(string action, Dictionary<string, object> parameters)
        {
            DateTime startedAtUtc = DateTime.UtcNow;
            if (!DesktopToolPermissions.IsAllowed(action))
            {
                return AgentResult.Exit("Permission denied for CAD tool '" + action + "'.", 403);
            }
            AgentResult result;
            if (string.Equals(GetCurrentToolsetName(), AutoCADToolsetName, StringComparison.OrdinalIgnoreCase))
            {
                if (!AutoCadInteractiveFeaturesEnabled)
                {
                    return AgentResult.Exit("AutoCAD interactive features are unavailable.", 503);
                }
                if (autoCADAgent == null)
                {
                    return AgentResult.Exit("AutoCAD toolset is not available in this desktop build.", 503);
                }

                result = autoCADAgent.ExecuteAction(action, parameters);
            }
            else
            {
                result = solidWorksAgent.ExecuteAction(action, parameters);
            }
            // Elapsed milliseconds are clamped to the int range and to zero, so a clock change
            // cannot yield a negative or overflowing duration.
            int durationMs = (int)Math.Min(int.MaxValue, Math.Max(0, (DateTime.UtcNow - startedAtUtc).TotalMilliseconds));
            // GetCurrentModel rereads the config file, so each audited action costs one more
            // config load.
            DesktopToolAuditService.Report(action, result, durationMs, GetCurrentModel(), activeConversationId, activeTurnId);
            return result;
        }

        /// <summary>
        /// Prefers the model's trimmed reply, then the last tool result's trimmed message, then a
        /// fixed notice, so the returned reply is never blank.
        /// </summary>
        internal string BuildFinalReply(string content, AgentResult lastResult)
        {
            string normalizedContent = string.IsNullOrWhiteSpace(content) ? string.Empty : content.Trim();
            if (!string.IsNullOrWhiteSpace(normalizedContent))
            {
                return normalizedContent;
            }

            string lastMessage = lastResult == null ? string.Empty : (lastResult.Message ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(lastMessage))
            {
                return lastMessage;
            }

            return "\u6a21\u578b\u6ca1\u6709\u8fd4\u56de\u53ef\u663e\u793a\u5185\u5bb9\uff0c\u4e14\u6ca1\u6709\u53ef\u7528\u7684\u5de5\u5177\u7ed3\u679c\u53ef\u5c55\u793a\u3002";
        }

        /// <summary>
        /// Each Publish helper invokes its event synchronously only when it has subscribers; an
        /// exception from a handler propagates into the turn.
        /// </summary>
        private void PublishDebug(string message)
        {
            if (DebugMessage != null)
            {
                DebugMessage(message);
            }
        }

        private void PublishConversationMessage(ChatHistoryEvent historyEvent)
        {
            if (historyEvent != null && ConversationMessage != null)
            {
                ConversationMessage(historyEvent);
            }
        }

        private void PublishModelRequestStarted()
        {
            if (ModelRequestStarted != null)
            {
                ModelRequestStarted();
            }
        }

        private void PublishTokenUsageUpdated(LlmTokenUsage usage)
        {
            if (TokenUsageUpdated != null)
            {
                TokenUsageUpdated(usage);
            }
        }

        private void PublishStreamDelta(string chunk)
        {
            if (StreamDelta != null)
            {
                StreamDelta(chunk);
            }
        }

        private void PublishReasoningDelta(string chunk)
        {
            if (ReasoningDelta != null)
            {
                ReasoningDelta(chunk);
            }
        }

        private void PublishReasoningCompleted(string text)
        {
            if (ReasoningCompleted != null)
            {
                ReasoningCompleted(text);
            }
        }

        private void PublishVisionExtractionCompleted(string content)
        {
            if (VisionExtractionCompleted != null)
            {
                VisionExtractionCompleted(content ?? string.Empty);
            }
        }

        /// <summary>
        /// Called between every stage of a turn; the message differs from the one used for aborted
        /// HTTP requests, which both surface as OperationCanceledException.
        /// </summary>
        private void ThrowIfCancellationRequested()
        {
            if (cancellationRequested)
            {
                throw new OperationCanceledException("Current operation was stopped.");
            }
        }

        /// <summary>
        /// This text is the content of each tool message the model sees, so its three-line
        /// "shouldExit/exitCode/message" layout is part of what the model reads.
        /// </summary>
        private static string FormatAgentResult(AgentResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            return string.Format(
                "shouldExit: {0}\nexitCode: {1}\nmessage: {2}",
                result.ShouldExit,
                result.ExitCode,
                result.Message);
        }

        private static string FormatAgentToolCallDebug(ToolCall toolCall, AgentResult result)
        {
            string name = toolCall == null ? string.Empty : (toolCall.Name ?? string.Empty).Trim();
            string arguments = toolCall == null || string.IsNullOrWhiteSpace(toolCall.Arguments) ? "{}" : toolCall.Arguments;
            bool failed = IsAgentResultFailure(result);
            return "Agent tool call:\n" +
                "name: " + name + "\n" +
                "failed: " + (failed ? "true" : "false") + "\n" +
                "parameters:\n" +
                arguments + "\n" +
                "result:\n" +
                FormatAgentResult(result);
        }

        /// <summary>
        /// A result counts as failed when its exit code is non-zero or its message starts with
        /// "Error:" (from ExecuteToolCallSafely) or "Unknown action"; this only affects the debug
        /// output.
        /// </summary>
        private static bool IsAgentResultFailure(AgentResult result)
        {
            if (result == null)
            {
                return false;
            }
            if (result.ExitCode != 0)
            {
                return true;
            }
            string message = result.Message ?? string.Empty;
            return message.StartsWith("Error:", StringComparison.OrdinalIgnoreCase) ||
                message.StartsWith("Unknown action", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the response body when the server sent one, otherwise the exception message; an
        /// empty body also falls back to the exception message.
        /// </summary>
        private static string ReadErrorBody(WebException ex)
        {
            if (ex.Response == null)
            {
                return ex.Message;
            }

            using (Stream stream = ex.Response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? ex.Message : text;
            }
        }

        /// <summary>
        /// Turns a raw error body into display text: empty input and connection failures get fixed
        /// messages, JSON provider errors are mapped by code or wording, and a request id found in
        /// the text is appended when missing. For {"error":{"message":"Too many requests. Request
        /// ID: r-42","code":"rate_limit"}} the rate-limit text is returned with "r-42" appended on
        /// a new line.
        /// </summary>
        internal static string FormatApiErrorForDisplay(string detail)
        {
            string normalized = (detail ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return "\u6a21\u578b\u670d\u52a1\u8fd4\u56de\u4e86\u7a7a\u9519\u8bef\uff0c\u8bf7\u7a0d\u540e\u91cd\u8bd5\u3002";
            }

            string connectionMessage = NormalizeProxyConnectionError(normalized);
            if (!string.IsNullOrWhiteSpace(connectionMessage))
            {
                return connectionMessage;
            }

            string providerMessage;
            string code;
            string type;
            ExtractProviderError(normalized, out providerMessage, out code, out type);
            string message = NormalizeProviderErrorMessage(providerMessage, code, type);
            if (string.IsNullOrWhiteSpace(message))
            {
                // When no mapping applies and the provider gave no message, the whole raw body is
                // shown.
                message = normalized;
            }

            string requestId = ExtractProviderRequestId(providerMessage);
            if (string.IsNullOrWhiteSpace(requestId))
            {
                requestId = ExtractProviderRequestId(normalized);
            }
            if (!string.IsNullOrWhiteSpace(requestId) && message.IndexOf(requestId, StringComparison.OrdinalIgnoreCase) < 0)
            {
                message += "\n请求 ID：" + requestId;
            }

            return message;
        }

        /// <summary>
        /// Reads message, code and type from an "error" object, or from the top level when there is
        /// none; text that is not JSON leaves all three empty instead of throwing.
        /// </summary>
        private static void ExtractProviderError(string raw, out string message, out string code, out string type)
        {
            message = string.Empty;
            code = string.Empty;
            type = string.Empty;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> data = serializer.DeserializeObject(raw) as Dictionary<string, object>;
                if (data != null)
                {
                    Dictionary<string, object> error = GetDictionaryValue(data, "error");
                    if (error == null)
                    {
                        error = data;
                    }
                    message = GetDictionaryString(error, "message");
                    code = GetDictionaryString(error, "code");
                    type = GetDictionaryString(error, "type");
                }
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Checks run in order against message, code and type joined and lowercased, so the first
        /// match wins: profile-not-found errors are caught before the generic "not found" check,
        /// and the daily-quota check comes before the generic "quota exceeded" one. With no match
        /// the trimmed provider message is returned, possibly empty.
        /// </summary>
        private static string NormalizeProviderErrorMessage(string message, string code, string type)
        {
            string text = ((message ?? string.Empty) + " " + (code ?? string.Empty) + " " + (type ?? string.Empty)).ToLowerInvariant();
            if (text.Contains("login_required") || text.Contains("login required"))
            {
                return GetLoginRequiredMessage();
            }
            if (text.Contains("daily_token_limit_exceeded") || text.Contains("daily token quota exceeded"))
            {
                return "今日额度不足";
            }
            if (text.Contains("free_vision_limit_exceeded") ||
                text.Contains("free vision limit exceeded") ||
                text.Contains("付费用户可无限制使用识图"))
            {
                return "免费识图次数已用完。开通会员或接入支持图片输入的模型后，可不限次识图。";
            }
            if (text.Contains("provider_unavailable") || text.Contains("llm provider unavailable"))
            {
                return "模型服务暂不可用，请稍后重试；如果是本地开发，请检查 server/config.json 的模型服务配置。";
            }
            if (text.Contains("upstream_error") || text.Contains("upstream llm request failed"))
            {
                return "模型服务请求失败，请稍后重试或切换模型。";
            }
            if (text.Contains("unsupported_model") || text.Contains("unsupported model") || text.Contains("unsupported provider"))
            {
                return "当前模型暂不可用，请切换模型或检查服务端模型路由配置。";
            }
            if (text.Contains("model_profile_required") ||
                text.Contains("model_profile_not_found") ||
                text.Contains("model_profile_forbidden") ||
                text.Contains("model_profile_key_unavailable") ||
                text.Contains("missing model profile") ||
                text.Contains("model profile was not found") ||
                text.Contains("model profile does not belong") ||
                text.Contains("model profile key cannot be decrypted"))
            {
                return "模型档案不可用，请重新选择或重新添加模型。";
            }
            if (text.Contains("invalid_json") || text.Contains("request body must be valid json"))
            {
                return "请求数据格式异常，请新建会话后再试。";
            }
            if (text.Contains("request_too_large") || text.Contains("request body is too large"))
            {
                return "本次请求内容过大，请缩短输入或新建会话后再试。";
            }
            if (text.Contains("rate_limit") || text.Contains("too many requests") || text.Contains("rate limit exceeded"))
            {
                return "请求过于频繁，请稍后再试。";
            }
            if (text.Contains("insufficient_quota") || text.Contains("insufficient balance") || text.Contains("insufficient funds") || text.Contains("quota exceeded"))
            {
                return "模型服务额度不足，请检查供应商账户余额或稍后再试。";
            }
            if (text.Contains("context_length_exceeded") || text.Contains("maximum context length") || text.Contains("context length exceeded"))
            {
                return "上下文过长，请新建会话或缩短输入后再试。";
            }
            if (text.Contains("missing_conversation_id") || text.Contains("missing_turn_id") ||
                text.Contains("missing conversationid") || text.Contains("missing turnid"))
            {
                return "会话状态异常，请新建会话后再试。";
            }
            if (text.Contains("not_found") || text.Contains("not found"))
            {
                return "服务接口不存在，请检查客户端版本或服务端部署。";
            }
            if (text.Contains("api key format is incorrect"))
            {
                return "API Key 格式不正确，请检查 server/config.json。";
            }
            if (text.Contains("authenticationerror") || text.Contains("unauthorized") || text.Contains("invalid api key") || text.Contains("incorrect api key"))
            {
                return "API Key 无效或没有权限，请检查 server/config.json。";
            }
            return (message ?? string.Empty).Trim();
        }

        /// <summary>
        /// Detects failures to reach the server from the exception text, in English or either of
        /// two Chinese variants, and returns a fixed message; anything else returns empty so the
        /// caller tries the provider mapping.
        /// </summary>
        private static string NormalizeProxyConnectionError(string raw)
        {
            string text = (raw ?? string.Empty).ToLowerInvariant();
            if (text.Contains("unable to connect") ||
                text.Contains("actively refused") ||
                text.Contains("connection refused") ||
                raw.Contains("无法连接到远程服务器") ||
                raw.Contains("无法连接远程服务器"))
            {
                return "无法连接 Vela 绘图助手服务，请检查网络或服务端状态；开发环境使用本机代理时，请确认 server 目录已配置并运行 npm start。";
            }
            return string.Empty;
        }

        private static string ExtractProviderRequestId(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }
            Match match = ProviderRequestIdRegex.Match(text);
            if (!match.Success)
            {
                return string.Empty;
            }
            return match.Groups["id"].Value;
        }

        /// <summary>
        /// Matches keys case-insensitively by scanning, whatever comparer the dictionary was
        /// created with; a value that is not a dictionary yields null.
        /// </summary>
        private static Dictionary<string, object> GetDictionaryValue(Dictionary<string, object> data, string key)
        {
            if (data == null)
            {
                return null;
            }
            foreach (KeyValuePair<string, object> item in data)
            {
                if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Value as Dictionary<string, object>;
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive lookup like GetDictionaryValue; a null value yields an empty string.
        /// </summary>
        private static string GetDictionaryString(Dictionary<string, object> data, string key)
        {
            if (data == null)
            {
                return string.Empty;
            }
            foreach (KeyValuePair<string, object> item in data)
            {
                if (string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return item.Value == null ? string.Empty : Convert.ToString(item.Value);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The local file is used whenever it has at least one key; only an empty or missing local
        /// file falls back to the shared file. Secret keys are removed from the in-memory copy
        /// either way.
        /// </summary>
        private Dictionary<string, object> LoadConfig()
        {
            Dictionary<string, object> localConfig = ReadConfigFile(LocalConfigFileName);
            if (localConfig.Count > 0)
            {
                RemoveSecretConfigValues(localConfig);
                return localConfig;
            }

            Dictionary<string, object> sharedConfig = ReadConfigFile(SharedConfigFileName);
            RemoveSecretConfigValues(sharedConfig);
            return sharedConfig;
        }

        /// <summary>
        /// The first search directory containing the file wins. A file whose JSON is not an object
        /// yields an empty dictionary; invalid JSON is not caught and throws.
        /// </summary>
        private Dictionary<string, object> ReadConfigFile(string fileName)
        {
            foreach (string directory in GetConfigSearchDirectories())
            {
                string path = Path.Combine(directory, fileName);
                if (System.IO.File.Exists(path))
                {
                    string json = System.IO.File.ReadAllText(path, Encoding.UTF8);
                    return serializer.DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }
            }

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips secrets and rebuilds preset entries before saving, then writes over the first
        /// local file found in the search path, or creates one in AppPaths.Root.
        /// </summary>
        private void WriteLocalConfig(Dictionary<string, object> config)
        {
            RemoveSecretConfigValues(config);
            EnsurePresetModelConfigs(config);
            string path = FindConfigFilePath(LocalConfigFileName);
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Path.Combine(GetWritableConfigDirectory(), LocalConfigFileName);
            }
            System.IO.File.WriteAllText(path, serializer.Serialize(config), Encoding.UTF8);
        }

        private static string FindConfigFilePath(string fileName)
        {
            foreach (string directory in GetConfigSearchDirectories())
            {
                string path = Path.Combine(directory, fileName);
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return string.Empty;
        }

        private static string GetWritableConfigDirectory()
        {
            return AppPaths.Root;
        }

        /// <summary>
        /// Search order is AppPaths.Root, the application base directory, the current directory,
        /// then the parent of each of the last two; the same directory may be yielded twice when
        /// they coincide, which is harmless for lookup.
        /// </summary>
        private static IEnumerable<string> GetConfigSearchDirectories()
        {
            yield return AppPaths.Root;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string currentDir = Environment.CurrentDirectory;

            yield return baseDir;
            yield return currentDir;

            DirectoryInfo baseParent = Directory.GetParent(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (baseParent != null)
            {
                yield return baseParent.FullName;
            }

            DirectoryInfo currentParent = Directory.GetParent(currentDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (currentParent != null)
            {
                yield return currentParent.FullName;
            }
        }

        /// <summary>
        /// The environment variable wins over the config value; blank values at either level are
        /// treated as missing.
        /// </summary>
        private static string GetSettingValue(Dictionary<string, object> config, string primaryConfigName, string environmentName)
        {
            string environmentValue = Environment.GetEnvironmentVariable(environmentName);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                return environmentValue;
            }

            string value = GetConfigString(config, primaryConfigName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return string.Empty;
        }

        /// <summary>
        /// The session override stands only while the config's Model is blank or equal to it; if
        /// the file names another model, the override is cleared and LLM_MODEL or the config's
        /// Model is used. While the override stands, LLM_MODEL is not consulted.
        /// </summary>
        private string GetModelSetting(Dictionary<string, object> config)
        {
            string overrideModel = GetSelectedModelOverride();
            if (!string.IsNullOrWhiteSpace(overrideModel))
            {
                string configuredModel = GetConfigString(config, "Model");
                if (string.IsNullOrWhiteSpace(configuredModel) || string.Equals(configuredModel, overrideModel, StringComparison.OrdinalIgnoreCase))
                {
                    return overrideModel;
                }

                ClearSelectedModelOverride();
            }

            return GetSettingValue(config, "Model", "LLM_MODEL");
        }

        /// <summary>
        /// A blank setting resolves to the default preset; a non-blank one is returned even if
        /// unsupported, leaving validation to callers such as Process.
        /// </summary>
        private string ResolveModel(Dictionary<string, object> config)
        {
            string model = GetModelSetting(config);
            if (string.IsNullOrWhiteSpace(model))
            {
                return DefaultModel;
            }

            IsSupportedModel(config, model);
            return model;
        }

        /// <summary>
        /// Non-server-backed models use their entry's BaseUrl. Server-backed ones use, in order,
        /// the proxy environment variable, the config's ProxyBaseUrl, then AuthBaseUrl (or the
        /// default) with "/v1" appended.
        /// </summary>
        private string GetBaseUrlSetting(Dictionary<string, object> config, string model)
        {
            if (!IsServerBackedModel(config, model))
            {
                return GetModelBaseUrl(config, model);
            }

            string environmentBaseUrl = GetEnvironmentValue(ProxyBaseUrlEnvironmentName);
            if (!string.IsNullOrWhiteSpace(environmentBaseUrl))
            {
                return NormalizeProxyBaseUrl(environmentBaseUrl);
            }

            return GetConfiguredBuiltInProxyBaseUrl(config);
        }

        /// <summary>
        /// Clears under configLock because SetCurrentModel writes the same field under that lock.
        /// </summary>
        private void ClearSelectedModelOverride()
        {
            lock (configLock)
            {
                selectedModelOverride = string.Empty;
            }
        }

        private string GetSelectedModelOverride()
        {
            lock (configLock)
            {
                return selectedModelOverride ?? string.Empty;
            }
        }

        /// <summary>
        /// Presets default to the built-in endpoint; other models have no default, which makes
        /// Process reject them when their entry has no BaseUrl.
        /// </summary>
        private static string GetPresetBaseUrl(string model)
        {
            return IsPresetModel(model) ? DefaultBaseUrl : string.Empty;
        }

        /// <summary>
        /// A blank value becomes the built-in endpoint; any other value is trimmed and loses
        /// trailing slashes.
        /// </summary>
        private static string NormalizeProxyBaseUrl(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return DefaultBaseUrl;
            }

            return baseUrl.Trim().TrimEnd('/');
        }

        private static string GetConfiguredBuiltInProxyBaseUrl(Dictionary<string, object> config)
        {
            string configuredBaseUrl = GetConfigString(config, "ProxyBaseUrl");
            if (!string.IsNullOrWhiteSpace(configuredBaseUrl))
            {
                return NormalizeProxyBaseUrl(configuredBaseUrl);
            }

            return BuildProxyBaseUrlFromAuthBaseUrl(GetConfigString(config, "AuthBaseUrl"));
        }

        /// <summary>
        /// Appends "/v1" unless already present: a value ending in a slash has the slash dropped
        /// first, and one already ending in "/v1" is kept as is.
        /// </summary>
        private static string BuildProxyBaseUrlFromAuthBaseUrl(string authBaseUrl)
        {
            string normalized = string.IsNullOrWhiteSpace(authBaseUrl) ? DefaultAuthBaseUrl : authBaseUrl;
            normalized = normalized.Trim().TrimEnd('/');
            return normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
                ? normalized
                : normalized + "/v1";
        }

        private static string NormalizeLocalModelBaseUrl(string baseUrl)
        {
            return string.IsNullOrWhiteSpace(baseUrl) ? string.Empty : baseUrl.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Preset entries normalize a blank BaseUrl to the built-in endpoint, others to empty;
        /// without a configured value the preset default applies.
        /// </summary>
        private static string GetModelBaseUrl(Dictionary<string, object> config, string model)
        {
            string configured = GetModelConfigString(config, model, "BaseUrl");
            if (!string.IsNullOrWhiteSpace(configured))
            {
                bool isPreset = IsPresetModel(model);
                return isPreset ? NormalizeProxyBaseUrl(configured) : NormalizeLocalModelBaseUrl(configured);
            }

            return GetPresetBaseUrl(model);
        }

        /// <summary>
        /// A positive ContextTokens in the model entry wins, then the preset's value, then
        /// DefaultOpenAiCompatibleContextTokens.
        /// </summary>
        private static int GetModelContextTokens(Dictionary<string, object> config, string model)
        {
            int configured = GetModelConfigInteger(config, model, "ContextTokens");
            if (configured > 0)
            {
                return configured;
            }

            return GetPresetContextTokens(model);
        }

        /// <summary>
        /// Zero means "not configured"; GetConfigInteger has already turned missing, invalid and
        /// negative values into zero.
        /// </summary>
        private static int GetModelMaxOutputTokens(Dictionary<string, object> config, string model)
        {
            return GetModelConfigInteger(config, model, "MaxOutputTokens");
        }

        private static int GetPresetContextTokens(string model)
        {
            for (int i = 0; i < PresetModels.Length; i++)
            {
                if (string.Equals(PresetModels[i].Id, model, StringComparison.OrdinalIgnoreCase))
                {
                    return PresetModels[i].ContextTokens;
                }
            }

            return DefaultOpenAiCompatibleContextTokens;
        }

        private static int GetModelConfigInteger(Dictionary<string, object> config, string model, string name)
        {
            Dictionary<string, object> modelConfig = GetModelConfig(config, model);
            return modelConfig == null ? 0 : GetConfigInteger(modelConfig, name);
        }

        private static string GetModelConfigString(Dictionary<string, object> config, string model, string name)
        {
            Dictionary<string, object> modelConfig = GetModelConfig(config, model);
            return modelConfig == null ? string.Empty : GetConfigString(modelConfig, name);
        }

        /// <summary>
        /// Accepts a real boolean or a string that bool.TryParse understands ("true", "False"); any
        /// other value, such as "yes" or 1, falls back to the default, as does a missing or null
        /// key.
        /// </summary>
        private static bool GetModelConfigBoolean(Dictionary<string, object> config, string name, bool defaultValue)
        {
            if (config == null || !config.ContainsKey(name) || config[name] == null)
            {
                return defaultValue;
            }

            bool? nullableValue = config[name] as bool?;
            if (nullableValue.HasValue)
            {
                return nullableValue.Value;
            }

            bool parsedValue;
            return bool.TryParse(Convert.ToString(config[name]), out parsedValue) ? parsedValue : defaultValue;
        }

        private static string GetPresetModelLabel(Dictionary<string, object> config, PresetModelDefinition preset)
        {
            string configured = GetModelConfigString(config, preset.Id, "Label");
            return string.IsNullOrWhiteSpace(configured) ? preset.Label : configured;
        }

        private static string GetPresetModelDescription(Dictionary<string, object> config, PresetModelDefinition preset)
        {
            string configured = GetModelConfigString(config, preset.Id, "Description");
            return string.IsNullOrWhiteSpace(configured) ? preset.Description : configured;
        }

        /// <summary>
        /// Returns the first Models entry whose Id matches case-insensitively, or null when the
        /// config, the model name or a match is missing.
        /// </summary>
        private static Dictionary<string, object> GetModelConfig(Dictionary<string, object> config, string model)
        {
            if (config == null || string.IsNullOrWhiteSpace(model))
            {
                return null;
            }

            object[] models = GetModelConfigEntries(config);
            for (int i = 0; i < models.Length; i++)
            {
                Dictionary<string, object> entry = models[i] as Dictionary<string, object>;
                if (entry != null && string.Equals(GetConfigString(entry, "Id"), model, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// A missing, null or non-array Models value reads as an empty array, so callers can always
        /// loop over the result.
        /// </summary>
        private static object[] GetModelConfigEntries(Dictionary<string, object> config)
        {
            if (config == null)
            {
                return new object[0];
            }
            object value;
            if (!config.TryGetValue("Models", out value) || value == null)
            {
                return new object[0];
            }

            object[] models = value as object[];
            return models == null ? new object[0] : models;
        }

        private static bool ContainsModelConfig(List<Dictionary<string, object>> configs, string id)
        {
            if (configs == null || string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            for (int i = 0; i < configs.Count; i++)
            {
                if (string.Equals(GetConfigString(configs[i], "Id"), id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rewrites Models in place as one fresh entry per preset followed by de-duplicated
        /// non-preset entries, so preset entries appear exactly once and before custom ones.
        /// </summary>
        private static void EnsurePresetModelConfigs(Dictionary<string, object> config)
        {
            if (config == null)
            {
                return;
            }

            List<Dictionary<string, object>> customModels = GetCustomModelConfigs(config);
            List<object> models = new List<object>();
            for (int i = 0; i < PresetModels.Length; i++)
            {
                models.Add(BuildPresetModelConfig(config, PresetModels[i]));
            }
            for (int i = 0; i < customModels.Count; i++)
            {
                models.Add(customModels[i]);
            }
            config["Models"] = models.ToArray();
        }

        /// <summary>
        /// Starts from a copy of the existing preset entry, so user-set values such as Label
        /// survive, strips secrets, then fills any missing fields from the preset definition.
        /// </summary>
        private static Dictionary<string, object> BuildPresetModelConfig(Dictionary<string, object> config, PresetModelDefinition preset)
        {
            Dictionary<string, object> modelConfig = CopyModelConfig(config, preset.Id);
            RemoveModelSecretConfigValues(modelConfig);
            EnsureModelConfigValue(modelConfig, "Id", preset.Id);
            EnsureModelConfigValue(modelConfig, "Label", preset.Label);
            EnsureModelConfigValue(modelConfig, "Description", preset.Description);
            // BaseUrl is always reset to the built-in endpoint, so a stored BaseUrl for a preset
            // is never kept; the proxy environment variable and ProxyBaseUrl are what redirect
            // presets.
            SetModelConfigValue(modelConfig, "BaseUrl", DefaultBaseUrl);
            EnsureModelConfigValue(modelConfig, "ContextTokens", preset.ContextTokens);
            EnsureModelConfigValue(modelConfig, "EnableThinking", preset.EnableThinking);
            EnsureModelConfigValue(modelConfig, "EnableDsmlToolCalls", preset.EnableDsmlToolCalls);
            EnsureModelConfigValue(modelConfig, "SupportsTools", true);
            EnsureModelConfigValue(modelConfig, "SupportsVision", preset.SupportsVision);
            if (!string.IsNullOrWhiteSpace(preset.ReasoningEffort))
            {
                EnsureModelConfigValue(modelConfig, "ReasoningEffort", preset.ReasoningEffort);
            }
            return modelConfig;
        }

        /// <summary>
        /// Converts a profile option from the account into a Models entry. The id is taken from
        /// modelProfileId, then profileId, then id, and a missing id returns null. BaseUrl is set
        /// to the built-in proxy while the profile's own base URL is kept only as ProfileBaseUrl.
        /// </summary>
        private static Dictionary<string, object> BuildAccountModelProfileConfig(Dictionary<string, object> option, Dictionary<string, object> config)
        {
            option = CopyCaseInsensitive(option);
            string id = GetConfigString(option, "modelProfileId");
            if (string.IsNullOrWhiteSpace(id))
            {
                id = GetConfigString(option, "profileId");
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                id = GetConfigString(option, "id");
            }
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            string upstreamModel = GetConfigString(option, "upstreamModel");
            string label = GetConfigString(option, "label");
            string apiKeyHint = GetConfigString(option, "apiKeyHint");
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "Id", id },
                { "Label", label },
                { "Description", GetConfigString(option, "description") },
                { "Provider", GetConfigString(option, "provider") },
                { "ModelProfileId", id },
                { "UpstreamModel", upstreamModel },
                { "BaseUrl", GetConfiguredBuiltInProxyBaseUrl(config) },
                { "ProfileBaseUrl", GetConfigString(option, "baseUrl") },
                { "ContextTokens", GetConfigInteger(option, "contextTokens") },
                { "MaxOutputTokens", GetConfigInteger(option, "maxOutputTokens") },
                { "SupportsTools", GetModelConfigBoolean(option, "supportsTools", true) },
                { "SupportsVision", GetModelConfigBoolean(option, "supportsVision", false) },
                { "EnableThinking", GetModelConfigBoolean(option, "enableThinking", false) },
                { "EnableDsmlToolCalls", GetModelConfigBoolean(option, "enableDsmlToolCalls", false) },
                { "EnableStreamOptions", GetModelConfigBoolean(option, "enableStreamOptions", true) },
                { "ApiKeyHint", apiKeyHint }
            };
            RemoveModelSecretConfigValues(result);
            return result;
        }

        /// <summary>
        /// Returns secret-stripped, case-insensitive copies of non-preset entries with an Id; a
        /// repeated Id keeps only its first entry.
        /// </summary>
        private static List<Dictionary<string, object>> GetCustomModelConfigs(Dictionary<string, object> config)
        {
            List<Dictionary<string, object>> models = new List<Dictionary<string, object>>();
            object[] values = GetModelConfigEntries(config);
            for (int i = 0; i < values.Length; i++)
            {
                Dictionary<string, object> entry = values[i] as Dictionary<string, object>;
                if (entry == null)
                {
                    continue;
                }

                string id = GetConfigString(entry, "Id");
                if (!string.IsNullOrWhiteSpace(id) && !IsPresetModel(id) && !ContainsModelConfig(models, id))
                {
                    Dictionary<string, object> copy = new Dictionary<string, object>(entry, StringComparer.OrdinalIgnoreCase);
                    RemoveModelSecretConfigValues(copy);
                    models.Add(copy);
                }
            }

            return models;
        }

        /// <summary>
        /// Returns a case-insensitive shallow copy of the model's entry, or an empty one when the
        /// model has no entry; nested values are shared with the original.
        /// </summary>
        private static Dictionary<string, object> CopyModelConfig(Dictionary<string, object> config, string model)
        {
            Dictionary<string, object> existing = GetModelConfig(config, model);
            Dictionary<string, object> copy = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (existing == null)
            {
                return copy;
            }

            foreach (KeyValuePair<string, object> item in existing)
            {
                copy[item.Key] = item.Value;
            }

            return copy;
        }

        /// <summary>
        /// The string overload also replaces a blank or null existing value; the bool and int
        /// overloads only add missing keys, so a stored false or 0 is preserved.
        /// </summary>
        private static void EnsureModelConfigValue(Dictionary<string, object> modelConfig, string name, string value)
        {
            if (modelConfig == null)
            {
                return;
            }

            object existing;
            if (!modelConfig.TryGetValue(name, out existing) || string.IsNullOrWhiteSpace(Convert.ToString(existing)))
            {
                modelConfig[name] = value;
            }
        }

        private static void EnsureModelConfigValue(Dictionary<string, object> modelConfig, string name, bool value)
        {
            if (modelConfig != null && !modelConfig.ContainsKey(name))
            {
                modelConfig[name] = value;
            }
        }

        private static void EnsureModelConfigValue(Dictionary<string, object> modelConfig, string name, int value)
        {
            if (modelConfig != null && !modelConfig.ContainsKey(name))
            {
                modelConfig[name] = value;
            }
        }

        private static void SetModelConfigValue(Dictionary<string, object> modelConfig, string name, string value)
        {
            if (modelConfig != null)
            {
                modelConfig[name] = value;
            }
        }

        private static void SetModelConfigValue(Dictionary<string, object> modelConfig, string name, int value)
        {
            if (modelConfig != null)
            {
                modelConfig[name] = value;
            }
        }

        private static void SetModelConfigValue(Dictionary<string, object> modelConfig, string name, bool value)
        {
            if (modelConfig != null)
            {
                modelConfig[name] = value;
            }
        }

        /// <summary>
        /// Removes credential keys at the top level and in each Models entry, and also drops any
        /// top-level BaseUrl; per-model BaseUrl values stay.
        /// </summary>
        private static void RemoveSecretConfigValues(Dictionary<string, object> config)
        {
            if (config == null)
            {
                return;
            }

            RemoveModelSecretConfigValues(config);
            RemoveConfigKey(config, "BaseUrl");
            object models;
            if (config.TryGetValue("Models", out models) && models != null)
            {
                object[] values = models as object[];
                if (values != null)
                {
                    for (int i = 0; i < values.Length; i++)
                    {
                        RemoveModelSecretConfigValues(values[i] as Dictionary<string, object>);
                    }
                }
            }
        }

        private static void RemoveModelSecretConfigValues(Dictionary<string, object> config)
        {
            if (config == null)
            {
                return;
            }

            RemoveConfigKey(config, "ApiKey");
            RemoveConfigKey(config, "ArkApiKey");
            RemoveConfigKey(config, "Authorization");
        }

        /// <summary>
        /// Keys are collected first and removed afterwards because a dictionary cannot be modified
        /// while it is enumerated; every case variant of the name is removed.
        /// </summary>
        private static void RemoveConfigKey(Dictionary<string, object> config, string name)
        {
            if (config == null || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            List<string> keys = new List<string>();
            foreach (KeyValuePair<string, object> item in config)
            {
                if (string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    keys.Add(item.Key);
                }
            }

            for (int i = 0; i < keys.Count; i++)
            {
                config.Remove(keys[i]);
            }
        }

        /// <summary>
        /// Copies into a case-insensitive dictionary so option lookups such as "upstreamModel"
        /// match however the source cased its keys; if two keys differ only by case, the later one
        /// wins.
        /// </summary>
        private static Dictionary<string, object> CopyCaseInsensitive(Dictionary<string, object> source)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (source == null)
            {
                return result;
            }
            foreach (KeyValuePair<string, object> item in source)
            {
                result[item.Key] = item.Value;
            }
            return result;
        }

        private static string GetEnvironmentValue(string environmentName)
        {
            string environmentValue = Environment.GetEnvironmentVariable(environmentName);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                return environmentValue;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds one option per account-profile entry, in Models order, skipping ids already listed.
        /// </summary>
        private static void AddAccountModelProfileOptions(List<Dictionary<string, object>> options, Dictionary<string, object> config, bool isLoggedIn)
        {
            object[] values = GetModelConfigEntries(config);
            for (int i = 0; i < values.Length; i++)
            {
                Dictionary<string, object> entry = values[i] as Dictionary<string, object>;
                if (IsAccountModelProfileEntry(entry))
                {
                    AddAccountModelProfileOption(options, entry, isLoggedIn);
                }
            }
        }

        /// <summary>
        /// Adds loopback local models as non-built-in options; they still report requiresLogin
        /// true, matching Process, which requires a session for every model.
        /// </summary>
        private static void AddConfiguredLocalModelOptions(List<Dictionary<string, object>> options, Dictionary<string, object> config, bool isLoggedIn)
        {
            object[] values = GetModelConfigEntries(config);
            for (int i = 0; i < values.Length; i++)
            {
                Dictionary<string, object> entry = values[i] as Dictionary<string, object>;
                if (!IsConfiguredLocalModelEntry(entry))
                {
                    continue;
                }

                string id = GetConfigString(entry, "Id");
                AddModelOption(
                    options,
                    id,
                    GetConfigString(entry, "Label"),
                    GetConfigString(entry, "Description"),
                    GetModelContextTokens(config, id),
                    GetModelConfigBoolean(entry, "SupportsVision", false),
                    false,
                    true,
                    isLoggedIn);
            }
        }

        /// <summary>
        /// An empty Label falls back to the upstream model name, and an empty Description to the
        /// upstream model name as well.
        /// </summary>
        private static void AddAccountModelProfileOption(List<Dictionary<string, object>> options, Dictionary<string, object> entry, bool isLoggedIn)
        {
            string id = GetConfigString(entry, "Id");
            if (string.IsNullOrWhiteSpace(id) || ContainsModelOption(options, id))
            {
                return;
            }
            string upstreamModel = GetConfigString(entry, "UpstreamModel");
            string provider = GetConfigString(entry, "Provider");
            string apiKeyHint = GetConfigString(entry, "ApiKeyHint");
            string description = GetConfigString(entry, "Description");
            if (string.IsNullOrWhiteSpace(description))
            {
                description = upstreamModel;
            }

            options.Add(new Dictionary<string, object>
            {
                { "id", id },
                { "label", string.IsNullOrWhiteSpace(GetConfigString(entry, "Label")) ? upstreamModel : GetConfigString(entry, "Label") },
                { "description", description ?? string.Empty },
                { "contextTokens", GetConfigInteger(entry, "ContextTokens") },
                { "maxOutputTokens", GetConfigInteger(entry, "MaxOutputTokens") },
                { "supportsVision", GetModelConfigBoolean(entry, "SupportsVision", false) },
                { "provider", provider },
                { "baseUrl", GetConfigString(entry, "ProfileBaseUrl") },
                { "isBuiltIn", false },
                { "isLocal", false },
                { "isUserProfile", true },
                { "requiresLogin", true },
                { "available", isLoggedIn },
                { "modelProfileId", GetConfigString(entry, "ModelProfileId") },
                { "upstreamModel", upstreamModel },
                { "apiKeyHint", apiKeyHint }
            });
        }

        /// <summary>
        /// Skips blank or already-listed ids. isLocal is simply the opposite of isBuiltIn, and a
        /// blank label shows the id.
        /// </summary>
        private static void AddModelOption(List<Dictionary<string, object>> options, string id, string label, string description, int contextTokens, bool supportsVision, bool isBuiltIn, bool requiresLogin, bool available)
        {
            if (string.IsNullOrWhiteSpace(id) || ContainsModelOption(options, id))
            {
                return;
            }
            options.Add(new Dictionary<string, object>
            {
                { "id", id },
                { "label", string.IsNullOrWhiteSpace(label) ? id : label },
                { "description", description ?? string.Empty },
                { "contextTokens", contextTokens },
                { "supportsVision", supportsVision },
                { "isBuiltIn", isBuiltIn },
                { "isLocal", !isBuiltIn },
                { "isUserProfile", false },
                { "requiresLogin", requiresLogin },
                { "available", available }
            });
        }

        private static bool ContainsModelOption(List<Dictionary<string, object>> options, string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }
            for (int i = 0; i < options.Count; i++)
            {
                object value;
                if (options[i].TryGetValue("id", out value) && string.Equals(Convert.ToString(value), id, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsPresetModel(string model)
        {
            for (int i = 0; i < PresetModels.Length; i++)
            {
                if (string.Equals(PresetModels[i].Id, model, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsThinkingEnabledPreset(string model)
        {
            for (int i = 0; i < PresetModels.Length; i++)
            {
                if (string.Equals(PresetModels[i].Id, model, StringComparison.OrdinalIgnoreCase))
                {
                    return PresetModels[i].EnableThinking;
                }
            }
            return false;
        }

        /// <summary>
        /// A model is usable when it is a preset, an account profile entry or a loopback local
        /// entry; anything else, including a remote non-profile entry, is rejected.
        /// </summary>
        private static bool IsSupportedModel(Dictionary<string, object> config, string model)
        {
            return IsPresetModel(model) || IsAccountModelProfile(config, model) || IsConfiguredLocalModel(config, model);
        }

        /// <summary>
        /// Presets answer from their definition, ignoring the config entry; other models read
        /// SupportsVision from their entry, defaulting to false.
        /// </summary>
        private static bool ModelSupportsVision(Dictionary<string, object> config, string model)
        {
            if (IsPresetModel(model))
            {
                for (int i = 0; i < PresetModels.Length; i++)
                {
                    if (string.Equals(PresetModels[i].Id, model, StringComparison.OrdinalIgnoreCase))
                    {
                        return PresetModels[i].SupportsVision;
                    }
                }
            }

            return GetModelConfigBoolean(GetModelConfig(config, model), "SupportsVision", false);
        }

        /// <summary>
        /// Server-backed models go through the built-in proxy and receive the session token; local
        /// models do neither.
        /// </summary>
        private static bool IsServerBackedModel(Dictionary<string, object> config, string model)
        {
            return IsPresetModel(model) || IsAccountModelProfile(config, model);
        }

        private static bool IsAccountModelProfile(Dictionary<string, object> config, string model)
        {
            return IsAccountModelProfileEntry(GetModelConfig(config, model));
        }

        /// <summary>
        /// A profile entry is any non-preset entry with a non-blank ModelProfileId; the BaseUrl
        /// does not matter.
        /// </summary>
        private static bool IsAccountModelProfileEntry(Dictionary<string, object> entry)
        {
            string id = GetConfigString(entry, "Id");
            return !string.IsNullOrWhiteSpace(id) && !IsPresetModel(id) && !string.IsNullOrWhiteSpace(GetConfigString(entry, "ModelProfileId"));
        }

        private static bool IsConfiguredLocalModel(Dictionary<string, object> config, string model)
        {
            return IsConfiguredLocalModelEntry(GetModelConfig(config, model));
        }

        /// <summary>
        /// A local entry is a non-preset, non-profile entry whose BaseUrl passes
        /// IsLocalModelBaseUrl.
        /// </summary>
        private static bool IsConfiguredLocalModelEntry(Dictionary<string, object> entry)
        {
            string id = GetConfigString(entry, "Id");
            return !string.IsNullOrWhiteSpace(id) &&
                !IsPresetModel(id) &&
                !IsAccountModelProfileEntry(entry) &&
                IsLocalModelBaseUrl(GetConfigString(entry, "BaseUrl"));
        }

        /// <summary>
        /// Accepts only absolute http or https URLs whose host is "localhost" or an IPv4 or IPv6
        /// loopback literal; blank or unparsable values are rejected.
        /// </summary>
        private static bool IsLocalModelBaseUrl(string baseUrl)
        {
            string normalized = NormalizeLocalModelBaseUrl(baseUrl);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            Uri uri;
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out uri))
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress address;
            return IPAddress.TryParse(uri.Host, out address) && IPAddress.IsLoopback(address);
        }

        /// <summary>
        /// Allows a loopback URL, or one whose host equals the host of the proxy URL derived from
        /// AuthBaseUrl (or the default); the scheme, port and path are not compared.
        /// </summary>
        private static bool IsAllowedBuiltInProxyBaseUrl(string baseUrl, Dictionary<string, object> config)
        {
            if (IsLocalModelBaseUrl(baseUrl))
            {
                return true;
            }

            Uri configured;
            Uri authority;
            if (!Uri.TryCreate(NormalizeProxyBaseUrl(baseUrl), UriKind.Absolute, out configured) ||
                !Uri.TryCreate(BuildProxyBaseUrlFromAuthBaseUrl(GetConfigString(config, "AuthBaseUrl")), UriKind.Absolute, out authority))
            {
                return false;
            }

            return string.Equals(configured.Host, authority.Host, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetLoginRequiredMessage()
        {
            return "请先使用企业账号登录后使用Vela 绘图助手。";
        }

        /// <summary>
        /// Missing keys and null values read as empty; whether the key match is case-insensitive
        /// depends on the dictionary's comparer.
        /// </summary>
        private static string GetConfigString(Dictionary<string, object> config, string name)
        {
            return config != null && config.ContainsKey(name) && config[name] != null ? Convert.ToString(config[name]) : string.Empty;
        }

        /// <summary>
        /// Missing, null, unparsable or overflowing values read as 0, and negative values are
        /// clamped to 0, so callers treat 0 as "not set".
        /// </summary>
        private static int GetConfigInteger(Dictionary<string, object> config, string name)
        {
            if (config == null || !config.ContainsKey(name) || config[name] == null)
            {
                return 0;
            }

            try
            {
                return Math.Max(0, Convert.ToInt32(config[name]));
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
        /// Tests both the model id and the base URL, so a custom model behind a matching endpoint
        /// also gets DSML parsing by default.
        /// </summary>
        private static bool IsDeepSeekProvider(string model, string baseUrl)
        {
            return ContainsIgnoreCase(model, "deepseek") || ContainsIgnoreCase(baseUrl, "deepseek");
        }

        /// <summary>
        /// Matches fixed substrings in the model id or the base URL, case-insensitively.
        /// </summary>
        private static bool IsArkProvider(string model, string baseUrl)
        {
            return ContainsIgnoreCase(model, "doubao") || ContainsIgnoreCase(baseUrl, "ark.cn-beijing.volces.com") || ContainsIgnoreCase(baseUrl, "volces.com");
        }

        private static bool ContainsIgnoreCase(string value, string expected)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Like GetIntegerSettingValue with a default of 0: an environment variable that is set but
        /// not a positive integer yields 0 and hides the config value.
        /// </summary>
        private static int GetOptionalIntegerSettingValue(Dictionary<string, object> config, string configName, string environmentName)
        {
            string environmentValue = Environment.GetEnvironmentVariable(environmentName);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                int parsedEnvironmentValue;
                return int.TryParse(environmentValue, out parsedEnvironmentValue) && parsedEnvironmentValue > 0 ? parsedEnvironmentValue : 0;
            }

            string configValue = GetConfigString(config, configName);
            if (string.IsNullOrWhiteSpace(configValue))
            {
                return 0;
            }

            int parsedConfigValue;
            return int.TryParse(configValue, out parsedConfigValue) && parsedConfigValue > 0 ? parsedConfigValue : 0;
        }

        /// <summary>
        /// Environment first, then config, then the default; any non-positive or unparsable value
        /// at the level that was consulted gives the default without trying the next level.
        /// </summary>
        private static int GetIntegerSettingValue(Dictionary<string, object> config, string configName, string environmentName, int defaultValue)
        {
            string environmentValue = Environment.GetEnvironmentVariable(environmentName);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                int parsedEnvironmentValue;
                return int.TryParse(environmentValue, out parsedEnvironmentValue) && parsedEnvironmentValue > 0 ? parsedEnvironmentValue : defaultValue;
            }

            string configValue = GetConfigString(config, configName);
            if (string.IsNullOrWhiteSpace(configValue))
            {
                return defaultValue;
            }

            int parsedConfigValue;
            return int.TryParse(configValue, out parsedConfigValue) && parsedConfigValue > 0 ? parsedConfigValue : defaultValue;
        }

        private static string GetSystemPrompt()
        {
            return GetSystemPrompt(SolidWorksToolsetName);
        }

        /// <summary>
        /// Any toolset other than "autocad" gets the SolidWorks prompt; both prompts end with the
        /// current working directory, read at call time.
        /// </summary>
        private static string GetSystemPrompt(string toolsetName)
        {
            if (string.Equals(toolsetName, AutoCADToolsetName, StringComparison.OrdinalIgnoreCase))
            {
                return GetAutoCADSystemPrompt();
            }

            return GetSolidWorksSystemPrompt();
        }

        /// <summary>
        /// The rules in this prompt name specific SolidWorks tools, so renaming a tool in the agent
        /// requires updating the matching line here.
        /// </summary>
        private static string GetSolidWorksSystemPrompt()
        {
            return string.Join(Environment.NewLine, new string[]
            {
                "You are Vela 绘图助手, an assistant that controls SolidWorks through a local C# agent.",
                "Use the provided tools to inspect or modify SolidWorks when the user asks for an action.",
                "When a tool is needed, use the model's available tool-calling mechanism instead of describing a manual procedure.",
                "For multi-step SolidWorks tasks, continue calling tools until the requested operation is actually complete.",
                "Before modifying an existing model, call scan_current_model for a compact inventory; use detailLevel=full when full structure details matter.",
                "Use exact feature, sketch, body, face, edge, and dimension names returned by scan_current_model; do not guess default names such as Boss-Extrude1 unless the scan returned them.",
                "When choosing a target face from scan_current_model, compare area, center mm, size mm, and feature name; for broad support surfaces prefer larger planar faces over small detail faces unless the user asks for the small face.",
                "After SolidWorks modeling work that needs deliverable validation, call verify_current_model to export STEP and run the configured OCCT verifier against the exported file.",
                "Use browse_file_system only to browse local directories or filesystem roots; it does not read file contents.",
                "Write any visible reasoning or thinking stream in concise Chinese; keep tool names, parameters, JSON keys, file paths, and API identifiers in their original English.",
                "After tool results are returned, answer the user in concise Chinese.",
                "Use millimeters for modeling dimensions.",
                "SolidWorks model axes: front sketches use model X/Y and extrude along model Z; top sketches use model X/Z and extrude along model Y; right sketches use model Y/Z and extrude along model X.",
                "For text-to-cad dimensions written as X x Y x Z or length x width x height, start from a front sketch so height maps to model Z unless the user explicitly asks for another construction plane.",
                "Sketch drawing tools use the active sketch's 2D sketch-space X/Y coordinates. Keep point z at 0; do not use z as model height on front or right sketches.",
                "When a feature needs a sketch plane at a precise offset from a standard plane or planar face, create it with reference_plane_feature instead of guessing side faces.",
                "For circular-profile rods and tubes use sweep_feature; set operation=cut for coaxial bores or holes along an angled or curved path.",
                "For flange-only holes on a flange attached to taller geometry, avoid through_all cuts that pierce unrelated bodies or fins; use blind cut depth equal to the flange thickness from the flange face.",
                "For true 3D paths such as helical rails, first create a named path with create_3d_spline_path, then call sweep_feature on that path.",
                "For spiral stair treads, fan blades, and arc-bounded sector plates, use annular_wedge_feature instead of hand-drawing sketch arcs; keep merge=false when repeated wedges must stay separate solid bodies.",
                "For rounded-rectangle footprints and exterior-only vertical corner rounds, use rounded_polygon_feature with operation=boss instead of face fillets that also round top or bottom edges.",
                "For rounded triangular lightening cutouts and other convex rounded polygon windows, use rounded_polygon_cutout_feature instead of manually drawing lines, arcs, and cut extrudes.",
                "For simplified straight-sided trapezoidal gear assemblies, use simplified_spur_gear_feature; set kind=external for sun/planet gears and kind=internal_ring for inward-facing ring gears, and keep merge=false when bodies must stay separate.",
                "For hole_wizard_feature, first select the target planar face or reference plane with select_reference_plane or a manual/current SolidWorks selection; then call hole_wizard_feature using the current selection.",
                "Do not invent file paths. If information is missing, ask the user for the missing details instead of calling a tool.",
                "Do not describe internal JSON or tool call formats to the user unless asked.",
                "Current local working directory: " + Environment.CurrentDirectory
            });
        }

        /// <summary>
        /// Shorter than the SolidWorks prompt and names only the scan tool; it likewise ends with
        /// the current working directory.
        /// </summary>
        private static string GetAutoCADSystemPrompt()
        {
            return string.Join(Environment.NewLine, new string[]
            {
                "You are Vela 绘图助手, an assistant that controls AutoCAD DWG drawings through a local C# agent and AutoCAD .bundle bridge.",
                "Use the provided AutoCAD tools to inspect or modify the active DWG when the user asks for a drafting action.",
                "When a tool is needed, use the model's available tool-calling mechanism instead of describing a manual procedure.",
                "For multi-step AutoCAD drafting tasks, continue calling tools until the requested drawing operation is actually complete.",
                "Before modifying an existing DWG, call scan_current_drawing for a compact inventory of layouts, layers, blocks, dimensions, text, and selected entities.",
                "Use exact layer, block, layout, entity, and selection names returned by AutoCAD scan tools; do not guess names when scan data is available.",
                "Use drawing units for AutoCAD coordinates and dimensions unless the user explicitly specifies another unit convention.",
                "Write any visible reasoning or thinking stream in concise Chinese; keep tool names, parameters, JSON keys, file paths, and API identifiers in their original English.",
                "After tool results are returned, answer the user in concise Chinese.",
                "Do not invent file paths. If information is missing, ask the user for the missing details instead of calling a tool.",
                "Do not describe internal JSON or tool call formats to the user unless asked.",
                "Current local working directory: " + Environment.CurrentDirectory
            });
        }

        /// <summary>
        /// Immutable built-in model description; null reasoning effort and description become empty
        /// strings, which BuildPresetModelConfig treats as "no reasoning effort".
        /// </summary>
        private sealed class PresetModelDefinition
        {
            public string Id { get; private set; }
            public string Label { get; private set; }
            public int ContextTokens { get; private set; }
            public bool EnableThinking { get; private set; }
            public string ReasoningEffort { get; private set; }
            public bool EnableDsmlToolCalls { get; private set; }
            public bool SupportsVision { get; private set; }
            public string Description { get; private set; }

            public PresetModelDefinition(string id, string label, int contextTokens, bool enableThinking, string reasoningEffort, bool enableDsmlToolCalls, bool supportsVision, string description)
            {
                Id = id;
                Label = label;
                ContextTokens = contextTokens;
                EnableThinking = enableThinking;
                ReasoningEffort = reasoningEffort ?? string.Empty;
                EnableDsmlToolCalls = enableDsmlToolCalls;
                SupportsVision = supportsVision;
                Description = description ?? string.Empty;
            }
        }

        /// <summary>
        /// Parsed stream result: Content excludes DSML blocks, and AssistantMessage is the
        /// ready-to-replay message with any tool calls and reasoning.
        /// </summary>
        private sealed class ChatCompletionsMessage
        {
            public string Content { get; private set; }
            public Dictionary<string, object> AssistantMessage { get; private set; }
            public IList<ToolCall> ToolCalls { get; private set; }
            public LlmTokenUsage TokenUsage { get; private set; }

            public ChatCompletionsMessage(string content, Dictionary<string, object> assistantMessage, IList<ToolCall> toolCalls, LlmTokenUsage tokenUsage)
            {
                Content = content;
                AssistantMessage = assistantMessage;
                ToolCalls = toolCalls;
                TokenUsage = tokenUsage;
            }
        }

        /// <summary>
        /// State for sending only new messages when the server keeps the history;
        /// RunToolCallConversation and the request helpers move MessageStartIndex forward and clear
        /// TruncateFromTurnId after the first send.
        /// </summary>
        private sealed class ServerHistoryRequest
        {
            public bool Enabled { get; set; }
            public string ConversationId { get; set; }
            public string TurnId { get; set; }
            public string TruncateFromTurnId { get; set; }
            public string SystemPrompt { get; set; }
            public int MessageStartIndex { get; set; }
        }

        /// <summary>
        /// One executable call; Arguments holds JSON text, with "{}" substituted upstream when the
        /// model sent none.
        /// </summary>
        private sealed class ToolCall
        {
            public string Id { get; private set; }
            public string Name { get; private set; }
            public string Arguments { get; private set; }

            public ToolCall(string id, string name, string arguments)
            {
                Id = id;
                Name = name;
                Arguments = arguments;
            }
        }

        /// <summary>
        /// Accumulates one streamed tool call across chunks; Name and Arguments are builders
        /// because providers send them in pieces.
        /// </summary>
        private sealed class StreamingToolCall
        {
            public string Id { get; set; }
            public string Type { get; set; }
            public StringBuilder Name { get; private set; }
            public StringBuilder Arguments { get; private set; }

            public StreamingToolCall()
            {
                Name = new StringBuilder();
                Arguments = new StringBuilder();
            }
        }
    }
}
