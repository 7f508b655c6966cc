/*
 * Stores chat history as one JSON-lines log per session, plus one JSON index of session summaries,
 * all in a single directory. The constructor loads and repairs the index, picks an active session
 * and saves the index. After that, each public member locks syncRoot, changes the in-memory index
 * and, when something changed, rewrites the whole index file. Appended events go to the session's
 * log and update its summary step by step, while truncation rewrites the log and rebuilds the
 * summary from it. Sessions are grouped into projects by a normalized working-directory path, and
 * the rename, pin and delete operations act on those groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class JsonlChatHistoryStore : IChatHistoryStore
    {
        /// <summary>
        /// Index file name, kept in directoryPath next to the per-session .jsonl logs.
        /// </summary>
        private const string IndexFileName = "sessions.json";
        /// <summary>
        /// Placeholder title for new sessions. IsDefaultTitle treats it, and a blank title, as not
        /// yet titled, so the first user message may replace it.
        /// </summary>
        private const string DefaultSessionTitle = "新聊天";
        /// <summary>
        /// With ConversationProjectFolderName this forms the fixed directory under the temp path
        /// returned by GetConversationProjectDirectory. Sessions under that path form the
        /// conversation project, which DeleteProject and RenameProject refuse to change.
        /// </summary>
        private const string ConversationProjectRootFolderName = "示例 CAD 智能体";
        private const string ConversationProjectFolderName = "对话";
        /// <summary>
        /// Name shown for the conversation project instead of its folder's leaf name.
        /// </summary>
        private const string ConversationProjectDisplayName = "对话";

        /// <summary>
        /// Guards index, SessionId and FilePath. Every public member that reads or changes them
        /// locks it, so each operation is seen whole from other threads.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly JavaScriptSerializer serializer;
        private readonly string directoryPath;
        private readonly string indexPath;
        /// <summary>
        /// In-memory copy of the index file and the source of truth while running. SaveIndex writes
        /// it back whole after each change.
        /// </summary>
        private ChatSessionIndex index;

        /// <summary>
        /// Id of the active session, or empty when there is none. It is set only by
        /// SetActiveSession, which also keeps FilePath in step.
        /// </summary>
        public string SessionId { get; private set; }

        /// <summary>
        /// Log path of the active session, or empty when there is none.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Returns a copy, so changing it does not alter the index. It is null when no session is
        /// active.
        /// </summary>
        public ChatSessionSummary CurrentSession
        {
            get
            {
                lock (syncRoot)
                {
                    return CloneSession(FindSession(SessionId));
                }
            }
        }

        /// <summary>
        /// Uses the default history directory from AppPaths.ChatHistory.
        /// </summary>
        public JsonlChatHistoryStore()
            : this(AppPaths.ChatHistory)
        {
        }

        /// <summary>
        /// The order matters: the index is loaded and migrated before the active session is chosen.
        /// A stored active id that matches no summary falls back to the most recently updated
        /// session, or to empty. The final SaveIndex writes back the normalization, the migration
        /// and the chosen id, so an index that failed to load is replaced on disk by an empty one.
        /// </summary>
        internal JsonlChatHistoryStore(string directoryPath)
        {
            this.directoryPath = string.IsNullOrWhiteSpace(directoryPath) ? AppPaths.ChatHistory : directoryPath;
            // Creating the directory here, if it is missing, means later index and log writes need
            // no checks of their own.
            Directory.CreateDirectory(this.directoryPath);
            indexPath = Path.Combine(this.directoryPath, IndexFileName);
            serializer = new JavaScriptSerializer();
            // Raises the serializer's default length limit so large indexes and events can be
            // written and read.
            serializer.MaxJsonLength = int.MaxValue;
            index = LoadIndex();
            MigrateManualSessionTitles();
            if (FindSession(index.ActiveSessionId) == null)
            {
                ChatSessionSummary latest = GetLatestSession();
                index.ActiveSessionId = latest == null ? string.Empty : latest.SessionId;
            }
            SetActiveSession(index.ActiveSessionId);
            SaveIndex();
        }

        /// <summary>
        /// Returns copies sorted for display. Sessions of pinned projects come first, newest pin
        /// first, then all sessions by most recent update.
        /// </summary>
        public IList<ChatSessionSummary> LoadSessions()
        {
            lock (syncRoot)
            {
                List<ChatSessionSummary> sessions = CloneSessions(index.Sessions);
                sessions.Sort(CompareSessionsForList);
                return sessions;
            }
        }

        /// <summary>
        /// Reads the active session's log on each call. The list is empty when no session is active
        /// or its file does not exist yet.
        /// </summary>
        public IList<ChatHistoryEvent> LoadEvents()
        {
            lock (syncRoot)
            {
                return LoadEventsFromPath(FilePath);
            }
        }

        /// <summary>
        /// Adds a summary for the given working directory, makes it active and saves the index. No
        /// log file is written until the first Append.
        /// </summary>
        public ChatSessionSummary CreateSession(string workingDirectory)
        {
            lock (syncRoot)
            {
                ChatSessionSummary summary = CreateSessionCore(workingDirectory);
                index.ActiveSessionId = summary.SessionId;
                SetActiveSession(summary.SessionId);
                SaveIndex();
                return CloneSession(summary);
            }
        }

        /// <summary>
        /// Returns false and leaves the active session unchanged when the id is unknown. Ids match
        /// ignoring case.
        /// </summary>
        public bool SwitchSession(string sessionId)
        {
            lock (syncRoot)
            {
                ChatSessionSummary summary = FindSession(sessionId);
                if (summary == null)
                {
                    return false;
                }

                index.ActiveSessionId = summary.SessionId;
                SetActiveSession(summary.SessionId);
                SaveIndex();
                return true;
            }
        }

        /// <summary>
        /// Removes the summary and its log file. If it was the active session, the most recently
        /// updated remaining session becomes active, or none when the list is now empty.
        /// </summary>
        public bool DeleteSession(string sessionId)
        {
            lock (syncRoot)
            {
                ChatSessionSummary summary = FindSession(sessionId);
                if (summary == null)
                {
                    return false;
                }

                index.Sessions.Remove(summary);
                string path = GetSessionPath(summary.SessionId);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                if (string.Equals(index.ActiveSessionId, summary.SessionId, StringComparison.OrdinalIgnoreCase))
                {
                    ChatSessionSummary latest = GetLatestSession();
                    index.ActiveSessionId = latest == null ? string.Empty : latest.SessionId;
                }

                SetActiveSession(index.ActiveSessionId);
                SaveIndex();
                return true;
            }
        }

        /// <summary>
        /// Deletes every session whose normalized project path equals the given one, together with
        /// their logs. Returns false for a blank path, for the conversation project, or when no
        /// session matches.
        /// </summary>
        public bool DeleteProject(string projectPath)
        {
            // Normalization happens outside the lock because it touches no shared state.
            string normalizedProjectPath = NormalizeProjectPath(projectPath);
            if (string.IsNullOrWhiteSpace(normalizedProjectPath))
            {
                return false;
            }

            if (IsConversationProjectPath(normalizedProjectPath))
            {
                return false;
            }

            lock (syncRoot)
            {
                List<ChatSessionSummary> projectSessions = FindProjectSessions(normalizedProjectPath);
                if (projectSessions.Count == 0)
                {
                    return false;
                }

                bool activeSessionWasInProject = false;
                for (int i = 0; i < projectSessions.Count; i++)
                {
                    ChatSessionSummary summary = projectSessions[i];
                    if (summary == null)
                    {
                        continue;
                    }

                    if (string.Equals(index.ActiveSessionId, summary.SessionId, StringComparison.OrdinalIgnoreCase))
                    {
                        activeSessionWasInProject = true;
                    }

                    index.Sessions.Remove(summary);
                    string path = GetSessionPath(summary.SessionId);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }

                // The second check also picks a new active session when the stored active id
                // already pointed at no summary.
                if (activeSessionWasInProject || FindSession(index.ActiveSessionId) == null)
                {
                    ChatSessionSummary latest = GetLatestSession();
                    index.ActiveSessionId = latest == null ? string.Empty : latest.SessionId;
                }

                SetActiveSession(index.ActiveSessionId);
                SaveIndex();
                return true;
            }
        }

        /// <summary>
        /// Stores the trimmed title, cut to 48 characters, and marks it manual so
        /// UpdateSessionMetadata, RebuildSessionMetadata and MigrateManualSessionTitles never
        /// replace it. A blank id or title returns false.
        /// </summary>
        public bool RenameSession(string sessionId, string title)
        {
            string sessionTitle = (title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(sessionTitle))
            {
                return false;
            }

            lock (syncRoot)
            {
                ChatSessionSummary summary = FindSession(sessionId);
                if (summary == null)
                {
                    return false;
                }

                summary.Title = TrimForSummary(sessionTitle, 48);
                summary.TitleIsManual = true;
                SaveIndex();
                return true;
            }
        }

        /// <summary>
        /// Project names are stored on each session summary. Renaming therefore writes the same
        /// name, cut to 48 characters, to every session of the project. The conversation project
        /// cannot be renamed.
        /// </summary>
        public bool RenameProject(string projectPath, string projectName)
        {
            string normalizedProjectPath = NormalizeProjectPath(projectPath);
            string normalizedProjectName = (projectName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedProjectPath) || string.IsNullOrWhiteSpace(normalizedProjectName))
            {
                return false;
            }

            if (IsConversationProjectPath(normalizedProjectPath))
            {
                return false;
            }

            lock (syncRoot)
            {
                List<ChatSessionSummary> projectSessions = FindProjectSessions(normalizedProjectPath);
                if (projectSessions.Count == 0)
                {
                    return false;
                }

                normalizedProjectName = TrimForSummary(normalizedProjectName, 48);
                for (int i = 0; i < projectSessions.Count; i++)
                {
                    projectSessions[i].ProjectName = normalizedProjectName;
                }

                SaveIndex();
                return true;
            }
        }

        /// <summary>
        /// Pinning is stored per session too. Every session of the project gets the same flag and
        /// one shared timestamp, which keeps them together when CompareSessionsForList orders
        /// pinned projects. Unpinning clears the timestamp.
        /// </summary>
        public bool SetProjectPinned(string projectPath, bool pinned)
        {
            string normalizedProjectPath = NormalizeProjectPath(projectPath);
            if (string.IsNullOrWhiteSpace(normalizedProjectPath))
            {
                return false;
            }

            lock (syncRoot)
            {
                List<ChatSessionSummary> projectSessions = FindProjectSessions(normalizedProjectPath);
                if (projectSessions.Count == 0)
                {
                    return false;
                }

                string pinnedAt = pinned ? ChatHistoryEvent.Now() : string.Empty;
                for (int i = 0; i < projectSessions.Count; i++)
                {
                    projectSessions[i].ProjectPinned = pinned;
                    projectSessions[i].ProjectPinnedAt = pinnedAt;
                }

                SaveIndex();
                return true;
            }
        }

        /// <summary>
        /// Cuts the active session's log at the first event whose TurnId matches, dropping that
        /// event and everything after it. It then rewrites the file and rebuilds the summary from
        /// what is left. Example: turns A, A, B, B, C cut at B keep only the two A events. Returns
        /// false and leaves the file alone when nothing matches.
        /// </summary>
        public bool TruncateFromTurn(string turnId)
        {
            if (string.IsNullOrWhiteSpace(turnId))
            {
                return false;
            }

            lock (syncRoot)
            {
                if (string.IsNullOrWhiteSpace(SessionId) || string.IsNullOrWhiteSpace(FilePath))
                {
                    return false;
                }

                IList<ChatHistoryEvent> allEvents = LoadEventsFromPath(FilePath);
                List<ChatHistoryEvent> keptEvents = new List<ChatHistoryEvent>();
                bool removedAny = false;
                for (int i = 0; i < allEvents.Count; i++)
                {
                    ChatHistoryEvent item = allEvents[i];
                    // Once removedAny is set it stays set, so every later event is dropped
                    // whatever its own turn.
                    if (!removedAny
                        && item != null
                        && string.Equals(item.TurnId, turnId, StringComparison.OrdinalIgnoreCase))
                    {
                        removedAny = true;
                    }
                    if (!removedAny)
                    {
                        keptEvents.Add(item);
                    }
                }

                if (!removedAny)
                {
                    return false;
                }

                RewriteEvents(FilePath, keptEvents);
                RebuildSessionMetadata(SessionId, FilePath, keptEvents);
                SaveIndex();
                return true;
            }
        }

        /// <summary>
        /// Null events are ignored. A missing session id is filled with the active session; if
        /// there is none, one is created for the process's current directory and made active. A
        /// missing timestamp is filled with the current time. The event is then appended as one
        /// line of that session's log, and the summary is updated and saved.
        /// </summary>
        public void Append(ChatHistoryEvent historyEvent)
        {
            if (historyEvent == null)
            {
                return;
            }

            lock (syncRoot)
            {
                if (string.IsNullOrWhiteSpace(historyEvent.SessionId))
                {
                    if (string.IsNullOrWhiteSpace(SessionId))
                    {
                        ChatSessionSummary summary = CreateSessionCore(Environment.CurrentDirectory);
                        index.ActiveSessionId = summary.SessionId;
                        SetActiveSession(summary.SessionId);
                    }
                    historyEvent.SessionId = SessionId;
                }
                if (string.IsNullOrWhiteSpace(historyEvent.Timestamp))
                {
                    historyEvent.Timestamp = ChatHistoryEvent.Now();
                }

                // An event may name a session that is not in the index. A summary is created for
                // it here so UpdateSessionMetadata can find it.
                EnsureSessionExists(historyEvent.SessionId, historyEvent.Timestamp);
                string path = GetSessionPath(historyEvent.SessionId);
                AppendLine(path, serializer.Serialize(historyEvent));
                UpdateSessionMetadata(historyEvent);
                SaveIndex();
            }
        }

        /// <summary>
        /// A missing index, an IO error or unparsable JSON gives an empty index instead of an
        /// exception.
        /// </summary>
        private ChatSessionIndex LoadIndex()
        {
            if (!File.Exists(indexPath))
            {
                return EmptyIndex();
            }

            try
            {
                string json = File.ReadAllText(indexPath, Encoding.UTF8);
                return NormalizeIndex(serializer.Deserialize<ChatSessionIndex>(json));
            }
            catch (ArgumentException)
            {
                return EmptyIndex();
            }
            catch (InvalidOperationException)
            {
                return EmptyIndex();
            }
            catch (IOException)
            {
                return EmptyIndex();
            }
        }

        private static ChatSessionIndex EmptyIndex()
        {
            return new ChatSessionIndex
            {
                ActiveSessionId = string.Empty,
                Sessions = new List<ChatSessionSummary>()
            };
        }

        /// <summary>
        /// Repairs a deserialized index: drops null and id-less entries, fills blank titles and
        /// dates, normalizes project paths, and keeps ProjectPinnedAt consistent with
        /// ProjectPinned. A null input gives an empty index.
        /// </summary>
        private static ChatSessionIndex NormalizeIndex(ChatSessionIndex loaded)
        {
            ChatSessionIndex normalized = loaded ?? EmptyIndex();
            if (normalized.Sessions == null)
            {
                normalized.Sessions = new List<ChatSessionSummary>();
            }

            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = normalized.Sessions.Count - 1; i >= 0; i--)
            {
                ChatSessionSummary summary = normalized.Sessions[i];
                if (summary == null || string.IsNullOrWhiteSpace(summary.SessionId))
                {
                    normalized.Sessions.RemoveAt(i);
                    continue;
                }
                if (string.IsNullOrWhiteSpace(summary.Title))
                {
                    summary.Title = DefaultSessionTitle;
                }
                if (string.IsNullOrWhiteSpace(summary.CreatedAt))
                {
                    summary.CreatedAt = ChatHistoryEvent.Now();
                }
                if (string.IsNullOrWhiteSpace(summary.UpdatedAt))
                {
                    // UpdatedAt falls back to CreatedAt so ordering by update time always has a
                    // value to compare.
                    summary.UpdatedAt = summary.CreatedAt;
                }
                summary.ProjectPath = NormalizeProjectPath(summary.ProjectPath);
                if (string.IsNullOrWhiteSpace(summary.ProjectName))
                {
                    summary.ProjectName = GetProjectName(summary.ProjectPath);
                }
                // An unpinned session keeps no pin time. A pinned one without a time uses its last
                // update, so it still sorts among pinned projects.
                if (!summary.ProjectPinned)
                {
                    summary.ProjectPinnedAt = string.Empty;
                }
                else if (string.IsNullOrWhiteSpace(summary.ProjectPinnedAt))
                {
                    summary.ProjectPinnedAt = summary.UpdatedAt;
                }
            }

            if (string.IsNullOrWhiteSpace(normalized.ActiveSessionId))
            {
                normalized.ActiveSessionId = string.Empty;
            }
            return normalized;
        }

        /// <summary>
        /// Marks a title as manual when it is not manual, not the default, and differs from the
        /// title its log would produce, or when its log file is gone. This stops
        /// RebuildSessionMetadata from replacing it. Titles that match the derived one stay
        /// automatic.
        /// </summary>
        private void MigrateManualSessionTitles()
        {
            if (index == null || index.Sessions == null)
            {
                return;
            }

            for (int i = 0; i < index.Sessions.Count; i++)
            {
                ChatSessionSummary summary = index.Sessions[i];
                if (summary == null || summary.TitleIsManual || IsDefaultTitle(summary.Title))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(summary.SessionId))
                {
                    continue;
                }

                string path = GetSessionPath(summary.SessionId);
                if (!File.Exists(path))
                {
                    summary.TitleIsManual = true;
                    continue;
                }

                // Reads each such session's whole log once, during construction.
                ChatSessionSummary derived = BuildSessionSummary(summary.SessionId, path, LoadEventsFromPath(path));
                if (!string.Equals(summary.Title, derived.Title, StringComparison.Ordinal))
                {
                    summary.TitleIsManual = true;
                }
            }
        }

        /// <summary>
        /// Derives summary fields from events. CreatedAt comes from the first non-blank timestamp
        /// and UpdatedAt from the last. LastMessage comes from the last message or error event with
        /// text, cut to 80 characters. Title comes from the first user message, cut to 28
        /// characters. Project fields keep their empty defaults.
        /// </summary>
        private ChatSessionSummary BuildSessionSummary(string sessionId, string path, IList<ChatHistoryEvent> events)
        {
            string created = string.Empty;
            string updated = string.Empty;
            string title = string.Empty;
            string last = string.Empty;
            for (int i = 0; i < events.Count; i++)
            {
                ChatHistoryEvent item = events[i];
                if (item == null)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(created) && !string.IsNullOrWhiteSpace(item.Timestamp))
                {
                    created = item.Timestamp;
                }
                if (!string.IsNullOrWhiteSpace(item.Timestamp))
                {
                    updated = item.Timestamp;
                }
                if (IsEventType(item, "message") || IsEventType(item, "error"))
                {
                    // Content takes priority; Error is used only when Content is blank, so error
                    // events without content still give a preview.
                    string text = string.IsNullOrWhiteSpace(item.Content) ? item.Error : item.Content;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        last = TrimForSummary(text, 80);
                    }
                }
                if (string.IsNullOrWhiteSpace(title)
                    && IsEventType(item, "message")
                    && string.Equals(item.Role, "user", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(item.Content))
                {
                    title = TrimForSummary(item.Content, 28);
                }
            }

            // When no event has a timestamp, the log file's own creation and last-write times are
            // used, in round-trip "o" format.
            if (string.IsNullOrWhiteSpace(created))
            {
                created = File.GetCreationTime(path).ToString("o");
            }
            if (string.IsNullOrWhiteSpace(updated))
            {
                updated = File.GetLastWriteTime(path).ToString("o");
            }

            return new ChatSessionSummary
            {
                SessionId = sessionId,
                Title = string.IsNullOrWhiteSpace(title) ? DefaultSessionTitle : title,
                TitleIsManual = false,
                CreatedAt = created,
                UpdatedAt = updated,
                LastMessage = last,
                ProjectPath = string.Empty,
                ProjectName = GetProjectName(string.Empty),
                ProjectPinned = false,
                ProjectPinnedAt = string.Empty
            };
        }

        /// <summary>
        /// Adds the new summary to the index but neither makes it active nor saves; callers do
        /// both.
        /// </summary>
        private ChatSessionSummary CreateSessionCore(string workingDirectory)
        {
            string now = ChatHistoryEvent.Now();
            string projectPath = NormalizeProjectPath(workingDirectory);
            ChatSessionSummary summary = new ChatSessionSummary
            {
                SessionId = CreateSessionId(),
                Title = DefaultSessionTitle,
                TitleIsManual = false,
                CreatedAt = now,
                UpdatedAt = now,
                LastMessage = string.Empty,
                ProjectPath = projectPath,
                ProjectName = GetProjectName(projectPath),
                ProjectPinned = false,
                ProjectPinnedAt = string.Empty
            };
            index.Sessions.Add(summary);
            return summary;
        }

        /// <summary>
        /// Local time to the second, a hyphen, then the first six hex digits of a new GUID: 22
        /// characters in all. Sessions created in the same second differ only in those six digits.
        /// </summary>
        private static string CreateSessionId()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Parses one event per non-blank line. Lines the serializer rejects are skipped, so one
        /// damaged line does not hide the rest. A blank or missing path gives an empty list.
        /// </summary>
        private IList<ChatHistoryEvent> LoadEventsFromPath(string path)
        {
            List<ChatHistoryEvent> values = new List<ChatHistoryEvent>();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return values;
            }

            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    continue;
                }
                try
                {
                    ChatHistoryEvent value = serializer.Deserialize<ChatHistoryEvent>(lines[i]);
                    if (value != null)
                    {
                        values.Add(value);
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
            return values;
        }

        /// <summary>
        /// Adds a default-titled summary with no project when the id is unknown. The timestamp, or
        /// the current time if it is blank, becomes both the creation and the update time.
        /// </summary>
        private void EnsureSessionExists(string sessionId, string timestamp)
        {
            if (FindSession(sessionId) != null)
            {
                return;
            }

            index.Sessions.Add(new ChatSessionSummary
            {
                SessionId = sessionId,
                Title = DefaultSessionTitle,
                TitleIsManual = false,
                CreatedAt = string.IsNullOrWhiteSpace(timestamp) ? ChatHistoryEvent.Now() : timestamp,
                UpdatedAt = string.IsNullOrWhiteSpace(timestamp) ? ChatHistoryEvent.Now() : timestamp,
                LastMessage = string.Empty,
                ProjectPath = string.Empty,
                ProjectName = GetProjectName(string.Empty),
                ProjectPinned = false,
                ProjectPinnedAt = string.Empty
            });
        }

        /// <summary>
        /// Applies one appended event to its summary, following BuildSessionSummary. UpdatedAt
        /// takes the event time, message and error text refresh LastMessage, and a user message
        /// replaces the title only while the title is still the default and not manual.
        /// </summary>
        private void UpdateSessionMetadata(ChatHistoryEvent historyEvent)
        {
            ChatSessionSummary summary = FindSession(historyEvent.SessionId);
            if (summary == null)
            {
                return;
            }

            summary.UpdatedAt = string.IsNullOrWhiteSpace(historyEvent.Timestamp) ? ChatHistoryEvent.Now() : historyEvent.Timestamp;
            if (IsEventType(historyEvent, "message") || IsEventType(historyEvent, "error"))
            {
                string text = string.IsNullOrWhiteSpace(historyEvent.Content) ? historyEvent.Error : historyEvent.Content;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    summary.LastMessage = TrimForSummary(text, 80);
                }
            }
            if (!summary.TitleIsManual
                && IsDefaultTitle(summary.Title)
                && IsEventType(historyEvent, "message")
                && string.Equals(historyEvent.Role, "user", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(historyEvent.Content))
            {
                summary.Title = TrimForSummary(historyEvent.Content, 28);
            }
        }

        /// <summary>
        /// Keeps SessionId and FilePath in step. A null id becomes empty, and any blank id leaves
        /// FilePath empty, which LoadEvents and TruncateFromTurn treat as no active session.
        /// </summary>
        private void SetActiveSession(string sessionId)
        {
            SessionId = sessionId ?? string.Empty;
            FilePath = string.IsNullOrWhiteSpace(SessionId) ? string.Empty : GetSessionPath(SessionId);
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the live summary, not a copy. It returns
        /// null for a blank id.
        /// </summary>
        private ChatSessionSummary FindSession(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId) || index == null || index.Sessions == null)
            {
                return null;
            }

            for (int i = 0; i < index.Sessions.Count; i++)
            {
                ChatSessionSummary summary = index.Sessions[i];
                if (summary != null && string.Equals(summary.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                {
                    return summary;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the summary whose UpdatedAt text is greatest in ordinal order. On ties the earlier
        /// entry in the list wins, and an empty index gives null.
        /// </summary>
        private ChatSessionSummary GetLatestSession()
        {
            ChatSessionSummary latest = null;
            for (int i = 0; i < index.Sessions.Count; i++)
            {
                if (latest == null || CompareSessionsByUpdatedAtDescending(index.Sessions[i], latest) < 0)
                {
                    latest = index.Sessions[i];
                }
            }
            return latest;
        }

        /// <summary>
        /// The session id is used unchanged as the file name.
        /// </summary>
        private string GetSessionPath(string sessionId)
        {
            return Path.Combine(directoryPath, sessionId + ".jsonl");
        }

        private void AppendLine(string path, string line)
        {
            File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>
        /// Replaces the whole log with the given events, one serialized line each, skipping nulls.
        /// An empty or null list leaves an empty file.
        /// </summary>
        private void RewriteEvents(string path, IList<ChatHistoryEvent> events)
        {
            StringBuilder sb = new StringBuilder();
            if (events != null)
            {
                for (int i = 0; i < events.Count; i++)
                {
                    if (events[i] != null)
                    {
                        sb.AppendLine(serializer.Serialize(events[i]));
                    }
                }
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Refreshes dates, the last message and, unless manual, the title from the events. Project
        /// fields and flags are kept. A session missing from the index is added with the derived
        /// summary.
        /// </summary>
        private void RebuildSessionMetadata(string sessionId, string path, IList<ChatHistoryEvent> events)
        {
            ChatSessionSummary derived = BuildSessionSummary(sessionId, path, events ?? new List<ChatHistoryEvent>());
            ChatSessionSummary existing = FindSession(sessionId);
            if (existing == null)
            {
                index.Sessions.Add(derived);
                return;
            }

            existing.Title = existing.TitleIsManual ? existing.Title : derived.Title;
            existing.CreatedAt = derived.CreatedAt;
            existing.UpdatedAt = derived.UpdatedAt;
            existing.LastMessage = derived.LastMessage;
        }

        /// <summary>
        /// Serializes and overwrites the entire index on every call.
        /// </summary>
        private void SaveIndex()
        {
            File.WriteAllText(indexPath, serializer.Serialize(index), Encoding.UTF8);
        }

        /// <summary>
        /// Returns the live summaries, so callers' changes go straight into the index.
        /// </summary>
        private List<ChatSessionSummary> FindProjectSessions(string projectPath)
        {
            List<ChatSessionSummary> sessions = new List<ChatSessionSummary>();
            string normalizedProjectPath = NormalizeProjectPath(projectPath);
            if (string.IsNullOrWhiteSpace(normalizedProjectPath) || index == null || index.Sessions == null)
            {
                return sessions;
            }

            for (int i = 0; i < index.Sessions.Count; i++)
            {
                ChatSessionSummary summary = index.Sessions[i];
                if (summary != null && IsSameProject(summary, normalizedProjectPath))
                {
                    sessions.Add(summary);
                }
            }
            return sessions;
        }

        /// <summary>
        /// Both sides are normalized again, so a relative path, or a path in different case that
        /// resolves to the same full path, still matches.
        /// </summary>
        private static bool IsSameProject(ChatSessionSummary session, string projectPath)
        {
            if (session == null || string.IsNullOrWhiteSpace(projectPath))
            {
                return false;
            }
            return string.Equals(
                NormalizeProjectPath(session.ProjectPath),
                NormalizeProjectPath(projectPath),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies each summary and leaves out nulls.
        /// </summary>
        private static List<ChatSessionSummary> CloneSessions(IList<ChatSessionSummary> sessions)
        {
            List<ChatSessionSummary> values = new List<ChatSessionSummary>();
            if (sessions == null)
            {
                return values;
            }

            for (int i = 0; i < sessions.Count; i++)
            {
                ChatSessionSummary clone = CloneSession(sessions[i]);
                if (clone != null)
                {
                    values.Add(clone);
                }
            }
            return values;
        }

        /// <summary>
        /// Copies field by field so callers cannot change index entries. Null stays null.
        /// </summary>
        private static ChatSessionSummary CloneSession(ChatSessionSummary session)
        {
            if (session == null)
            {
                return null;
            }

            return new ChatSessionSummary
            {
                SessionId = session.SessionId,
                Title = session.Title,
                TitleIsManual = session.TitleIsManual,
                CreatedAt = session.CreatedAt,
                UpdatedAt = session.UpdatedAt,
                LastMessage = session.LastMessage,
                ProjectPath = session.ProjectPath,
                ProjectName = session.ProjectName,
                ProjectPinned = session.ProjectPinned,
                ProjectPinnedAt = session.ProjectPinnedAt
            };
        }

        /// <summary>
        /// Sort order for LoadSessions: pinned before unpinned, then newer pin time first, then
        /// newer UpdatedAt first. Example: an unpinned session updated just now still comes after
        /// every pinned one.
        /// </summary>
        private static int CompareSessionsForList(ChatSessionSummary left, ChatSessionSummary right)
        {
            int pinnedOrder = ComparePinnedProjects(left, right);
            if (pinnedOrder != 0)
            {
                return pinnedOrder;
            }
            return CompareSessionsByUpdatedAtDescending(left, right);
        }

        /// <summary>
        /// Returns 0 for two unpinned sessions and for equal pin times, leaving the order to
        /// UpdatedAt.
        /// </summary>
        private static int ComparePinnedProjects(ChatSessionSummary left, ChatSessionSummary right)
        {
            bool leftPinned = left?.ProjectPinned ?? false;
            bool rightPinned = right?.ProjectPinned ?? false;
            if (leftPinned != rightPinned)
            {
                return leftPinned ? -1 : 1;
            }
            if (!leftPinned)
            {
                return 0;
            }

            string leftValue = left == null ? string.Empty : left.ProjectPinnedAt;
            string rightValue = right == null ? string.Empty : right.ProjectPinnedAt;
            // The arguments are swapped so that later pin times sort first.
            return string.Compare(rightValue, leftValue, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares timestamps as text in ordinal order, newest first, by comparing right to left.
        /// </summary>
        private static int CompareSessionsByUpdatedAtDescending(ChatSessionSummary left, ChatSessionSummary right)
        {
            string leftValue = left == null ? string.Empty : left.UpdatedAt;
            string rightValue = right == null ? string.Empty : right.UpdatedAt;
            return string.Compare(rightValue, leftValue, StringComparison.Ordinal);
        }

        private static bool IsDefaultTitle(string title)
        {
            return string.IsNullOrWhiteSpace(title)
                || string.Equals(title, DefaultSessionTitle, StringComparison.Ordinal);
        }

        /// <summary>
        /// The Type value is matched ignoring case; a null event never matches.
        /// </summary>
        private static bool IsEventType(ChatHistoryEvent historyEvent, string type)
        {
            return historyEvent != null && string.Equals(historyEvent.Type, type, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims the path and expands it to a full path; relative paths resolve against the current
        /// directory. If the path is rejected as invalid, unsupported or too long, the trimmed text
        /// is returned unchanged. Blank input gives empty.
        /// </summary>
        private static string NormalizeProjectPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }
            string value = path.Trim();
            try
            {
                return Path.GetFullPath(value);
            }
            catch (ArgumentException)
            {
                return value;
            }
            catch (NotSupportedException)
            {
                return value;
            }
            catch (PathTooLongException)
            {
                return value;
            }
        }

        /// <summary>
        /// Fixed folder under the temp directory that stands for the conversation project.
        /// </summary>
        internal static string GetConversationProjectDirectory()
        {
            return Path.Combine(
                Path.GetTempPath(),
                ConversationProjectRootFolderName,
                ConversationProjectFolderName);
        }

        internal static string GetConversationProjectDisplayName()
        {
            return ConversationProjectDisplayName;
        }

        /// <summary>
        /// Compares normalized paths ignoring case. A blank path normalizes to empty and never
        /// matches.
        /// </summary>
        internal static bool IsConversationProjectPath(string projectPath)
        {
            return string.Equals(
                NormalizeProjectPath(projectPath),
                NormalizeProjectPath(GetConversationProjectDirectory()),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses a display name: a fixed placeholder when there is no path, the conversation
        /// display name for that folder, otherwise the last path segment. Example: C:\ trims to C:,
        /// whose file name is empty, so the root C: is returned.
        /// </summary>
        private static string GetProjectName(string path)
        {
            string normalized = NormalizeProjectPath(path);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "未选择项目";
            }

            if (IsConversationProjectPath(normalized))
            {
                return ConversationProjectDisplayName;
            }

            string trimmed = normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string leaf = Path.GetFileName(trimmed);
            if (!string.IsNullOrWhiteSpace(leaf))
            {
                return leaf;
            }

            string root = Path.GetPathRoot(trimmed);
            if (!string.IsNullOrWhiteSpace(root))
            {
                return root;
            }

            return normalized;
        }

        /// <summary>
        /// Turns line breaks and tabs into spaces, collapses repeated spaces, and cuts the text to
        /// maxLength including a trailing "...". Example: "Hello\n\nworld" becomes "Hello world"
        /// (11 characters); with maxLength 8, the first 5 characters plus "..." give "Hello...".
        /// </summary>
        private static string TrimForSummary(string text, int maxLength)
        {
            string value = (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            // Replacing repeatedly is needed because one pass turns three spaces into two.
            while (value.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                value = value.Replace("  ", " ");
            }
            if (value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, Math.Max(0, maxLength - 3)).TrimEnd() + "...";
        }
    }
}
