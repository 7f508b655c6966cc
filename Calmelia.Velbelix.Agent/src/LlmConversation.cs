/*
 * Keeps the chat history that carries across turns and builds each request's message list from it.
 * CreateTurnMessages puts a fresh system message first, then a snapshot of the committed history,
 * then the new user message. The caller may add to that list and then hand it to
 * CommitTurnMessages, which replaces the history with it minus any system message. The prompt is
 * therefore never stored and is supplied anew on every turn. RestoreCommittedMessages loads
 * history from elsewhere under the same rule, and all access to the list goes through one lock.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class LlmConversation
    {
        private readonly object syncRoot = new object();
        /// <summary>
        /// History without system messages, in send order; entries are message objects, normally
        /// role/content dictionaries, held by reference.
        /// </summary>
        private readonly List<object> committedMessages = new List<object>();

        public int CommittedMessageCount
        {
            get
            {
                lock (syncRoot)
                {
                    return committedMessages.Count;
                }
            }
        }

        /// <summary>
        /// A null prompt or text becomes empty content rather than null. Example: with two
        /// committed messages the result has four entries: system, the two, then user. The returned
        /// list is new, so editing it leaves the history alone until it is committed.
        /// </summary>
        public IList<object> CreateTurnMessages(string systemPrompt, string userText)
        {
            List<object> turnMessages = new List<object>();
            turnMessages.Add(Message("system", systemPrompt ?? string.Empty));

            lock (syncRoot)
            {
                // Only the copy of the references is taken under the lock; the entries are the
                // same objects as in the history.
                turnMessages.AddRange(committedMessages);
            }

            turnMessages.Add(Message("user", userText ?? string.Empty));
            return turnMessages;
        }

        public void CommitTurnMessages(IList<object> turnMessages)
        {
            lock (syncRoot)
            {
                // Clearing first means a null list leaves the history empty rather than unchanged.
                committedMessages.Clear();
                if (turnMessages == null)
                {
                    return;
                }

                for (int i = 0; i < turnMessages.Count; i++)
                {
                    if (!IsSystemMessage(turnMessages[i]))
                    {
                        committedMessages.Add(turnMessages[i]);
                    }
                }
            }
        }

        public void RestoreCommittedMessages(IList<object> messages)
        {
            lock (syncRoot)
            {
                committedMessages.Clear();
                if (messages == null)
                {
                    return;
                }

                for (int i = 0; i < messages.Count; i++)
                {
                    // Null entries are dropped here, along with system ones.
                    if (messages[i] != null && !IsSystemMessage(messages[i]))
                    {
                        committedMessages.Add(messages[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Only a Dictionary&lt;string, object&gt; whose role value is exactly the string "system"
        /// counts, compared case-sensitively; any other message shape is kept.
        /// </summary>
        private static bool IsSystemMessage(object message)
        {
            Dictionary<string, object> values = message as Dictionary<string, object>;
            return values != null && values.ContainsKey("role") && string.Equals(values["role"] as string, "system");
        }

        private static Dictionary<string, object> Message(string role, string content)
        {
            return new Dictionary<string, object> { { "role", role }, { "content", content } };
        }
    }
}
