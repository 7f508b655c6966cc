/*
 * Hosts the chat page in WebView2 and acts as the bridge between it and the command service. The
 * page posts JSON messages with an id, an action and arguments. HandleHostAction answers session,
 * model and selection actions itself and passes the rest to the services part, and each answer
 * returns as a hostResponse with the same id. A sent message is answered at once while its turn
 * runs in an async void method, whose result or error is stored in the history store and pushed as
 * an event. activeTurnId allows one turn at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Main window that hosts the chat page in WebView2, answers its host requests and pushes the
    /// service's and the selection monitor's events to it.
    /// </summary>
    internal sealed partial class ChatForm : Form
    {
        /// <summary>
        /// Its events are wired in the constructor and feed both the history store and the page.
        /// </summary>
        private readonly LlmCommandService llm;
        /// <summary>
        /// Holds sessions and their events; the conversation in llm is rebuilt from it whenever the
        /// active session or its events change.
        /// </summary>
        private readonly IChatHistoryStore history;
        private readonly SolidWorksSelectionMonitor selectionMonitor;
        private readonly DesktopAuthService auth = new DesktopAuthService();
        private readonly WebView2 page;
        /// <summary>
        /// Reads page messages and writes answers and events, so one length setting covers both
        /// directions.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        // Empty while no turn runs; read by the update manager from its own threads.
        private volatile string activeTurnId = string.Empty;

        /// <summary>
        /// Uses the JSONL history store; the internal overload accepts any IChatHistoryStore.
        /// </summary>
        public ChatForm(SolidWorksAgent agent, LlmCommandService llm)
            : this(agent, llm, new JsonlChatHistoryStore())
        {
        }

        internal ChatForm(SolidWorksAgent agent, LlmCommandService llm, IChatHistoryStore history)
        {
            this.llm = llm;
            this.history = history;
            // Without this, the serializer throws on payloads over its default length limit, such
            // as large histories or event lists.
            serializer.MaxJsonLength = int.MaxValue;
            Text = ProductInfo.ProductName + " " + ProductInfo.ProductSubtitle;
            Size = new Size(1280, 860);
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = GetTrayIcon();

            page = new WebView2
            {
                Dock = DockStyle.Fill,
                AllowExternalDrop = false
            };
            // Only logs. The error the user sees comes from the awaited call in
            // InitializePageAsync.
            page.CoreWebView2InitializationCompleted += PageInitializationCompleted;
            Controls.Add(page);

            // The service raises these on the worker thread of the turn; PushEvent marshals them.
            llm.StreamDelta += delta => PushEvent("streamDelta", delta);
            llm.ReasoningDelta += delta => PushEvent("reasoningDelta", delta);
            llm.ReasoningCompleted += text => PushEvent("reasoningCompleted", text);
            llm.TokenUsageUpdated += usage => PushEvent("tokenUsage", usage);
            llm.DebugMessage += message => PushEvent("debug", message);
            llm.ModelRequestStarted += () => PushEvent("modelRequestStarted", null);
            // The vision result is stored under the running turn's id before it is pushed, so a
            // restored session shows it with that turn.
            llm.VisionExtractionCompleted += content =>
            {
                history.Append(VisionExtractionHistory.CreateCompletedEvent(activeTurnId, content));
                PushEvent("visionExtraction", content);
            };
            // Stored first, then pushed, so history and page receive the service's messages in the
            // same order.
            llm.ConversationMessage += historyEvent =>
            {
                history.Append(historyEvent);
                PushEvent("conversationMessage", historyEvent);
            };

            // Reads the selection through the agent's method; each change is pushed to the page as
            // display text.
            selectionMonitor = new SolidWorksSelectionMonitor(agent.ReadCurrentSelection, 1000);
            selectionMonitor.SelectionChanged += snapshot => PushEvent("selectionChanged", SolidWorksSelectionSnapshotFormatter.ToDisplayText(snapshot));
            // Must run here, before OnLoad, because StartServices there uses the update manager
            // this builds.
            InitializeServices();
            // Rebuilds the model conversation from the stored events of the current session before
            // the page asks for them.
            llm.RestoreConversation(history.LoadEvents());
            // Not awaited: the constructor returns while WebView2 starts, and failures are handled
            // inside the method.
            InitializePageAsync(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "chat.html"));
        }

        public static Icon GetTrayIcon()
        {
            return SystemIcons.Application;
        }

        /// <summary>
        /// Monitoring and updates start once the window has loaded, when PushEvent has a handle to
        /// post through.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            selectionMonitor.Start();
            StartServices();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            selectionMonitor.Dispose();
            StopServices();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// async void, so its own catch is the only place its errors land; they are logged and
        /// shown in a message box.
        /// </summary>
        private async void InitializePageAsync(string chatHtmlPath)
        {
            try
            {
                string userDataFolder = AppPaths.WebView2UserData;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(userDataFolder);
                CoreWebView2Environment environment = await WebView2EnvironmentFactory.CreateAsync(userDataFolder);
                await page.EnsureCoreWebView2Async(environment);
                if (page.CoreWebView2 == null)
                {
                    throw new InvalidOperationException("WebView2 core was not created.");
                }

                // The handler is attached before Source is set, so the page's first requests are
                // received.
                page.CoreWebView2.WebMessageReceived += PageWebMessageReceived;
                page.CoreWebView2.Settings.AreDefaultContextMenusEnabled = WebView2EnvironmentFactory.ShouldEnableDefaultContextMenus();
                // Developer tools are on regardless of the context menu setting above.
                page.CoreWebView2.Settings.AreDevToolsEnabled = true;
                page.Source = new Uri(chatHtmlPath);
            }
            catch (Exception ex)
            {
                AppLogger.Log("Failed to initialize chat WebView2: " + ex);
                MessageBox.Show(this, ProductInfo.ProductName + " 无法初始化聊天页面。\r\n\r\n" + ex.Message, ProductInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void PageInitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                AppLogger.Log("Chat WebView2 initialization failed: " + (e.InitializationException == null ? null : e.InitializationException.ToString()));
            }
        }

        /// <summary>
        /// Every failure, from bad JSON to an action's exception, becomes an ok false answer with
        /// the exception message. When the id could not be read, no answer is sent.
        /// </summary>
        private void PageWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            object messageId = null;
            try
            {
                // A message that is not a JSON object, such as a string or array, fails the cast
                // and is rejected.
                Dictionary<string, object> message = serializer.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
                if (message == null)
                {
                    throw new InvalidOperationException("Invalid WebView2 message.");
                }

                messageId = ToolTestForm.GetMessageValue(message, "id");
                string action = Convert.ToString(ToolTestForm.GetMessageValue(message, "action"));
                // Runs on the UI thread that raised the event, so a slow service call holds the
                // window until it returns.
                object result = HandleHostAction(action, ToolTestForm.GetMessageArguments(message));
                SendHostResponse(messageId, true, result, null);
            }
            catch (Exception ex)
            {
                AppLogger.Log("Failed to handle chat WebView2 message: " + ex);
                SendHostResponse(messageId, false, null, ex.Message);
            }
        }

        private object HandleHostAction(string action, object[] arguments)
        {
            switch (action)
            {
                // Gathers what the page needs on load: session state plus product info, models,
                // the latest selection and the service blocks.
                case "getInitialState":
                    Dictionary<string, object> state = GetSessionState();
                    state["productName"] = ProductInfo.ProductName;
                    state["productSubtitle"] = ProductInfo.ProductSubtitle;
                    state["version"] = ProductInfo.ProductVersion;
                    state["models"] = llm.GetModelOptions();
                    state["currentModel"] = llm.GetCurrentModel();
                    state["selection"] = SolidWorksSelectionSnapshotFormatter.ToDisplayText(selectionMonitor.GetLatestSnapshot());
                    AddServiceState(state);
                    return state;
                case "sendMessage":
                    // An empty truncation id means no history is cut.
                    return SendMessage(Argument(arguments, 0), string.Empty);
                case "editAndResend":
                    // The page sends the turn id first and the new text second, the reverse of
                    // SendMessage's parameter order.
                    return SendMessage(Argument(arguments, 1), Argument(arguments, 0));
                case "cancel":
                    llm.CancelCurrentOperation();
                    return true;
                case "listSessions":
                    return history.LoadSessions();
                case "newSession":
                    // The argument goes through DraftProjectResolver before the session is
                    // created; RestoreSession then rebuilds the conversation from it.
                    history.CreateSession(DraftProjectResolver.Resolve(Argument(arguments, 0)));
                    return RestoreSession();
                case "switchSession":
                    // SwitchSession returns false for an unknown id, which becomes a failed
                    // answer.
                    if (!history.SwitchSession(Argument(arguments, 0)))
                    {
                        throw new InvalidOperationException("Unknown chat session: " + Argument(arguments, 0));
                    }
                    return RestoreSession();
                case "renameSession":
                    history.RenameSession(Argument(arguments, 0), Argument(arguments, 1));
                    // Renaming and pinning change no events, so only the state is re-read; deletes
                    // go through RestoreSession, which rebuilds the conversation from whichever
                    // session is active afterwards.
                    return GetSessionState();
                case "deleteSession":
                    history.DeleteSession(Argument(arguments, 0));
                    return RestoreSession();
                case "setProjectPinned":
                    // Pinned only when the second argument is the text true, in any letter case.
                    history.SetProjectPinned(Argument(arguments, 0), string.Equals(Argument(arguments, 1), "true", StringComparison.OrdinalIgnoreCase));
                    return GetSessionState();
                case "renameProject":
                    history.RenameProject(Argument(arguments, 0), Argument(arguments, 1));
                    return GetSessionState();
                case "deleteProject":
                    history.DeleteProject(Argument(arguments, 0));
                    return RestoreSession();
                case "getModels":
                    return GetModelState();
                case "setModel":
                    if (!llm.SetCurrentModel(Argument(arguments, 0)))
                    {
                        throw new InvalidOperationException("Model is not available: " + Argument(arguments, 0));
                    }
                    return GetModelState();
                case "getSelection":
                    return SolidWorksSelectionSnapshotFormatter.ToDisplayText(selectionMonitor.GetLatestSnapshot());
                default:
                    return HandleServiceAction(action, arguments);
            }
        }

        /// <summary>
        /// Starts a turn and answers at once with its ids; the outcome arrives later as a
        /// turnCompleted or turnFailed event. A refused account throws before anything is stored.
        /// </summary>
        private object SendMessage(string text, string truncateFromTurnId)
        {
            // One turn at a time: activeTurnId is set below and cleared only in RunTurnAsync's
            // finally block.
            if (!string.IsNullOrEmpty(activeTurnId))
            {
                throw new InvalidOperationException("A request is already running.");
            }

            auth.EnsureAccountCanExecute();
            if (!string.IsNullOrWhiteSpace(truncateFromTurnId))
            {
                // Cuts the history from the given turn, then rebuilds the conversation so the
                // model no longer sees the removed turns.
                history.TruncateFromTurn(truncateFromTurnId);
                llm.RestoreConversation(history.LoadEvents());
            }
            // A first message with no active session creates one, with the project resolved from
            // empty text.
            if (string.IsNullOrWhiteSpace(history.SessionId))
            {
                history.CreateSession(DraftProjectResolver.Resolve(string.Empty));
            }

            string conversationId = history.SessionId;
            // The N format gives 32 hex digits without hyphens.
            string turnId = Guid.NewGuid().ToString("N");
            // Chosen from the message text and stored with both the user event and the assistant
            // or error event.
            string toolsetName = llm.ResolveToolsetNameForCurrentChat(text);
            List<LlmImageAttachment> images = new List<LlmImageAttachment>();
            List<LlmFileAttachment> files = new List<LlmFileAttachment>();
            // Uploads happen here, before the user event is stored; an upload failure throws, so
            // nothing is appended and no turn starts.
            string attachmentJson = TakePendingAttachments(conversationId, images, files);
            // The model gets text built from the message, the latest selection and the toolset,
            // with analysed engineering files added; the history keeps the text as typed.
            string modelText = LlmCommandService.ComposeUserTextWithFileAttachments(
                LlmCommandService.ComposeUserTextForToolset(text, selectionMonitor.GetLatestSnapshot(), toolsetName),
                files);
            history.Append(new ChatHistoryEvent
            {
                Type = "message",
                Role = "user",
                TurnId = turnId,
                Content = text,
                AttachmentJson = attachmentJson,
                ToolsetName = toolsetName
            });
            // Set only after every step that can throw, so a failed send leaves no turn marked
            // running.
            activeTurnId = turnId;
            // Not awaited: the page gets its answer while the turn runs.
            RunTurnAsync(modelText, conversationId, turnId, truncateFromTurnId, images, toolsetName);
            return new Dictionary<string, object>
            {
                { "conversationId", conversationId },
                { "turnId", turnId },
                { "toolsetName", toolsetName }
            };
        }

        /// <summary>
        /// async void, so every outcome is caught here, stored and pushed. The finally block frees
        /// activeTurnId for the next send whether the turn succeeds, fails or is cancelled.
        /// </summary>
        private async void RunTurnAsync(string modelText, string conversationId, string turnId, string truncateFromTurnId, List<LlmImageAttachment> images, string toolsetName)
        {
            try
            {
                // Started from a UI event, so the code after this await runs on the UI thread.
                LlmCommandResult result = await llm.ProcessAsync(modelText, conversationId, turnId, truncateFromTurnId, images);
                // A null AgentResult gives no agent message, ShouldExit false and exit code 0.
                ChatHistoryEvent reply = new ChatHistoryEvent
                {
                    Type = "message",
                    Role = "assistant",
                    TurnId = turnId,
                    Content = result.Reply,
                    AgentMessage = result.AgentResult == null ? null : result.AgentResult.Message,
                    ShouldExit = result.AgentResult != null && result.AgentResult.ShouldExit,
                    ExitCode = result.AgentResult == null ? 0 : result.AgentResult.ExitCode,
                    ToolsetName = toolsetName
                };
                reply.SetTokenUsage(result.TokenUsage);
                history.Append(reply);
                // An Exit result only ends the turn; the window stays open.
                PushEvent("turnCompleted", reply);
            }
            catch (Exception ex)
            {
                AppLogger.Log("Chat turn failed: " + ex);
                ChatHistoryEvent error = new ChatHistoryEvent
                {
                    Type = "error",
                    TurnId = turnId,
                    Error = ex.Message,
                    ToolsetName = toolsetName
                };
                history.Append(error);
                // cancelled is true for OperationCanceledException and its subclasses, such as
                // TaskCanceledException.
                PushEvent("turnFailed", new Dictionary<string, object>
                {
                    { "turnId", turnId },
                    { "error", ex.Message },
                    { "cancelled", ex is OperationCanceledException }
                });
            }
            finally
            {
                activeTurnId = string.Empty;
            }
        }

        /// <summary>
        /// Used after any change to the active session or its events, so the model's context
        /// matches what the page shows.
        /// </summary>
        private Dictionary<string, object> RestoreSession()
        {
            llm.RestoreConversation(history.LoadEvents());
            return GetSessionState();
        }

        private Dictionary<string, object> GetSessionState()
        {
            // Loaded once and used both for the event list and for the token usage figure, which
            // also needs the current model's context size.
            IList<ChatHistoryEvent> events = history.LoadEvents();
            return new Dictionary<string, object>
            {
                { "sessions", history.LoadSessions() },
                { "activeSessionId", history.SessionId ?? string.Empty },
                { "events", events },
                { "tokenUsage", ChatHistoryEvent.GetLatestTokenUsage(events, llm.GetCurrentModelContextTokens()) }
            };
        }

        private Dictionary<string, object> GetModelState()
        {
            return new Dictionary<string, object>
            {
                { "models", llm.GetModelOptions() },
                { "currentModel", llm.GetCurrentModel() }
            };
        }

        /// <summary>
        /// Skipped when the page is not ready or the message had no readable id, since the page
        /// matches answers by id.
        /// </summary>
        private void SendHostResponse(object messageId, bool ok, object result, string error)
        {
            if (page.CoreWebView2 != null && messageId != null)
            {
                Dictionary<string, object> response = new Dictionary<string, object>
                {
                    { "type", "hostResponse" },
                    { "id", messageId },
                    { "ok", ok },
                    { "result", result },
                    { "error", error ?? string.Empty }
                };
                page.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(response));
            }
        }

        /// <summary>
        /// Safe from any thread: events raised on worker threads are posted to the UI thread first.
        /// </summary>
        private void PushEvent(string name, object data)
        {
            // Events raised before the handle exists or after disposal are dropped, not queued.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // Calls itself again on the UI thread, where these checks run once more before
            // posting.
            if (InvokeRequired)
            {
                BeginInvoke((Action)delegate { PushEvent(name, data); });
                return;
            }

            // Events that arrive before WebView2 is ready are dropped.
            if (page.CoreWebView2 != null)
            {
                page.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "type", "event" },
                    { "name", name },
                    { "data", data }
                }));
            }
        }

        /// <summary>
        /// Reads the argument at index as text through ToolTestForm's helper, shared by every
        /// action.
        /// </summary>
        private static string Argument(object[] arguments, int index)
        {
            return ToolTestForm.GetArgumentString(arguments, index);
        }
    }
}
