/*
 * Holds the reply text, agent result and token usage of one LLM command; the values are set only
 * through the constructor.
 */
using System.Web.Script.Serialization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class LlmCommandResult
    {
        public string Reply { get; private set; }
        public AgentResult AgentResult { get; private set; }
        public LlmTokenUsage TokenUsage { get; private set; }

        public LlmCommandResult(string reply, AgentResult agentResult, LlmTokenUsage tokenUsage)
        {
            Reply = reply;
            AgentResult = agentResult;
            TokenUsage = tokenUsage;
        }
    }
}
