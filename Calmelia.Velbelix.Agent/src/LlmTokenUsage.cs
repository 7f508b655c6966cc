/*
 * Immutable token counts for one model call, plus the share of the context window used.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class LlmTokenUsage
    {
        public LlmTokenUsage(int promptTokens, int completionTokens, int totalTokens, int contextTokens)
        {
            PromptTokens = promptTokens;
            CompletionTokens = completionTokens;
            TotalTokens = totalTokens;
            ContextTokens = contextTokens;
            // Uses total tokens, not prompt tokens: 3000 of 128000 gives 2.34375. A context of 0
            // or less gives 0 instead of dividing by zero, and values over 100 are not capped.
            ContextPercent = contextTokens <= 0 ? 0 : ((double)totalTokens * 100.0) / contextTokens;
        }

        public int PromptTokens { get; private set; }
        public int CompletionTokens { get; private set; }
        public int TotalTokens { get; private set; }
        public int ContextTokens { get; private set; }
        public double ContextPercent { get; private set; }
    }
}
