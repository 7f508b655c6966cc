/*
 * Holds one chat history entry with optional token counts, and recovers the most recent usable
 * token usage from a list of such entries. SetTokenUsage copies counts in from an LlmTokenUsage.
 * GetLatestTokenUsage walks the list backward from its end, asking CreateTokenUsage to build usage
 * from each entry until one has a positive total.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ChatHistoryEvent
    {
        public string Type { get; set; }
        public string SessionId { get; set; }
        public string TurnId { get; set; }
        public string Timestamp { get; set; }
        public string Role { get; set; }
        public string Content { get; set; }
        public string AttachmentJson { get; set; }
        public object[] ToolCalls { get; set; }
        public string ToolCallId { get; set; }
        public string ToolsetName { get; set; }
        public string AgentMessage { get; set; }
        public bool? ShouldExit { get; set; }
        public int? ExitCode { get; set; }
        public string Error { get; set; }
        public int? PromptTokens { get; set; }
        public int? CompletionTokens { get; set; }
        public int? TotalTokens { get; set; }
        public int? ContextTokens { get; set; }

        public static string Now()
        {
            // The round-trip "o" format keeps the local UTC offset and fractional seconds in the
            // stored string.
            return System.DateTimeOffset.Now.ToString("o");
        }

        public void SetTokenUsage(LlmTokenUsage usage)
        {
            // A null usage leaves any counts already on the event untouched.
            if (usage == null)
            {
                return;
            }

            PromptTokens = usage.PromptTokens;
            CompletionTokens = usage.CompletionTokens;
            TotalTokens = usage.TotalTokens;
            ContextTokens = usage.ContextTokens;
        }

        /// <summary>
        /// Falls back to all-zero counts with the given context size when the list is null or
        /// empty, or when no entry carries a positive total.
        /// </summary>
        public static LlmTokenUsage GetLatestTokenUsage(IList<ChatHistoryEvent> historyEvents, int fallbackContextTokens)
        {
            if (historyEvents != null)
            {
                for (var index = historyEvents.Count - 1; index >= 0; index--)
                {
                    var usage = CreateTokenUsage(historyEvents[index], fallbackContextTokens);
                    if (usage != null)
                    {
                        return usage;
                    }
                }
            }

            return new LlmTokenUsage(0, 0, 0, fallbackContextTokens);
        }

        private static LlmTokenUsage CreateTokenUsage(ChatHistoryEvent historyEvent, int fallbackContextTokens)
        {
            if (historyEvent == null)
            {
                return null;
            }

            var promptTokens = GetTokenCount(historyEvent.PromptTokens);
            var completionTokens = GetTokenCount(historyEvent.CompletionTokens);
            var totalTokens = GetTokenCount(historyEvent.TotalTokens);
            // A missing total is rebuilt from its parts: prompt 120 and completion 30 with no
            // total give 150. If both parts are also missing, the entry is skipped and an earlier
            // one is tried.
            if (totalTokens <= 0)
            {
                totalTokens = promptTokens + completionTokens;
            }

            if (totalTokens <= 0)
            {
                return null;
            }

            var contextTokens = GetTokenCount(historyEvent.ContextTokens);
            // Context size comes from the entry when it is recorded, otherwise from the caller's
            // fallback.
            if (contextTokens <= 0)
            {
                contextTokens = fallbackContextTokens;
            }

            return new LlmTokenUsage(promptTokens, completionTokens, totalTokens, contextTokens);
        }

        private static int GetTokenCount(int? value)
        {
            // Null, zero and negative counts all read as 0.
            return value.HasValue && value.Value > 0 ? value.Value : 0;
        }
    }
}
