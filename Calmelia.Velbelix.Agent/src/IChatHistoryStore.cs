/*
 * Contract for persisting chat history per session: it exposes the current session and its backing
 * file, lists sessions and their events, creates, switches, renames and deletes sessions, manages
 * projects by path, and appends events. Every mutating operation except Append and CreateSession
 * reports its outcome as a bool.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal interface IChatHistoryStore
    {
        string SessionId { get; }
        string FilePath { get; }
        ChatSessionSummary CurrentSession { get; }
        IList<ChatSessionSummary> LoadSessions();
        IList<ChatHistoryEvent> LoadEvents();
        ChatSessionSummary CreateSession(string workingDirectory);
        bool SwitchSession(string sessionId);
        bool DeleteSession(string sessionId);
        bool RenameSession(string sessionId, string title);
        bool DeleteProject(string projectPath);
        bool RenameProject(string projectPath, string projectName);
        bool SetProjectPinned(string projectPath, bool pinned);
        bool TruncateFromTurn(string turnId);
        void Append(ChatHistoryEvent historyEvent);
    }
}
