using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Contract for SolidWorks tools: the name, description and parameter schema are shown to the
    /// agent, and Execute receives the parsed arguments.
    /// </summary>
    internal interface ISolidWorksTool
    {
        string Name { get; }
        string Description { get; }
        Dictionary<string, object> Parameters { get; }

        AgentResult Execute(Dictionary<string, object> parameters);
    }
}
