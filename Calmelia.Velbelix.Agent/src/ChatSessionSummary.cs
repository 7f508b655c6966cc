/*
 * Plain data holders for the saved list of chat sessions. The index names the active session id
 * and carries one summary per session, each with a title and manual-title flag, string timestamps,
 * the last message and project pin details.
 */
using System.Collections.Generic;
namespace Calmelia.Velbelix.Agent
{
    internal sealed class ChatSessionIndex
    {
        public string ActiveSessionId { get; set; }
        public List<ChatSessionSummary> Sessions { get; set; }
    }

    internal sealed class ChatSessionSummary
    {
        public string SessionId { get; set; }
        public string Title { get; set; }
        public bool TitleIsManual { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }
        public string LastMessage { get; set; }
        public string ProjectPath { get; set; }
        public string ProjectName { get; set; }
        public bool ProjectPinned { get; set; }
        public string ProjectPinnedAt { get; set; }
    }
}
