/*
 * Marks chat history events of the vision_extraction type. IsEvent rejects null and matches the
 * type ignoring case. CreateCompletedEvent returns null for a blank turn id and stores null
 * content as an empty string.
 */
using System;

namespace Calmelia.Velbelix.Agent
{
    internal static class VisionExtractionHistory
    {
        public const string EventType = "vision_extraction";

        public static bool IsEvent(ChatHistoryEvent historyEvent)
        {
            return historyEvent != null &&
                string.Equals(historyEvent.Type, EventType, StringComparison.OrdinalIgnoreCase);
        }

        public static ChatHistoryEvent CreateCompletedEvent(string turnId, string content)
        {
            if (string.IsNullOrWhiteSpace(turnId))
            {
                return null;
            }

            return new ChatHistoryEvent
            {
                Type = EventType,
                TurnId = turnId,
                Content = content ?? string.Empty
            };
        }
    }
}
