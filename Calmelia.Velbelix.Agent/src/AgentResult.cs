/*
 * Immutable outcome of a tool action: a message, plus whether the agent should stop and with which
 * exit code.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class AgentResult
    {
        public string Message { get; private set; }

        public bool ShouldExit { get; private set; }

        public int ExitCode { get; private set; }

        private AgentResult(string message, bool shouldExit, int exitCode)
        {
            Message = message;
            ShouldExit = shouldExit;
            ExitCode = exitCode;
        }

        /// <summary>
        /// Continue always sets ShouldExit to false and the exit code to 0.
        /// </summary>
        public static AgentResult Continue(string message)
        {
            return new AgentResult(message, false, 0);
        }

        /// <summary>
        /// With exitCode omitted, Exit(message) stops with code 0.
        /// </summary>
        public static AgentResult Exit(string message, int exitCode = 0)
        {
            return new AgentResult(message, true, exitCode);
        }
    }
}
