/*
 * Wraps an AutoCADToolRegistry built around one controller. It exposes the registry's tool
 * definitions and dispatches named actions to it. ExecuteAction normalises the action name, and
 * any exception becomes a logged "Error: ..." message in a continuing result instead of
 * propagating.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AutoCADAgent
    {
        private readonly AutoCADToolRegistry tools;

        public AutoCADAgent(IAutoCADController controller)
        {
            tools = new AutoCADToolRegistry(controller);
        }

        public object[] GetToolDefinitions()
        {
            return tools.GetToolDefinitions();
        }

        public AgentResult ExecuteAction(string action, Dictionary<string, object> parameters)
        {
            try
            {
                // Null, padded or mixed-case names are normalised before lookup, so " Add_Hatch "
                // becomes "add_hatch".
                var normalizedAction = (action ?? string.Empty).Trim().ToLowerInvariant();
                AppLogger.Log("Execute AutoCAD action: " + normalizedAction);
                return tools.Execute(normalizedAction, parameters);
            }
            catch (Exception ex)
            {
                AppLogger.Log("AutoCAD action error: " + ex);
                return AgentResult.Continue("Error: " + ex.Message);
            }
        }
    }
}
