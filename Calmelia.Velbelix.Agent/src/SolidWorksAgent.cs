/*
 * Puts a tool registry built from the controller in front of it. Tool definitions come from the
 * registry, actions are dispatched by normalised name, and selection reads go straight to the
 * controller. Both entry points log exceptions and turn them into result objects instead of
 * throwing.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksAgent
    {
        private readonly SolidWorksToolRegistry tools;
        private readonly ISolidWorksController controller;

        public SolidWorksAgent(ISolidWorksController controller)
        {
            this.controller = controller;
            this.tools = new SolidWorksToolRegistry(controller);
        }

        public object[] GetToolDefinitions()
        {
            return tools.GetToolDefinitions();
        }

        /// <summary>
        /// The action name is trimmed and lower-cased before lookup, so " Foo " and "foo" reach the
        /// same tool. Any failure becomes a Continue result whose text starts with "Error: ".
        /// </summary>
        public AgentResult ExecuteAction(string action, Dictionary<string, object> parameters)
        {
            try
            {
                var key = (action ?? string.Empty).Trim().ToLowerInvariant();
                AppLogger.Log("Execute action: " + key);
                return tools.Execute(key, parameters);
            }
            catch (Exception e)
            {
                AppLogger.Log("Action error: " + e);
                return AgentResult.Continue("Error: " + e.Message);
            }
        }

        public SolidWorksSelectionSnapshot ReadCurrentSelection()
        {
            try
            {
                return controller.ReadCurrentSelection();
            }
            catch (Exception e)
            {
                AppLogger.Log("Read selection error: " + e);
                return SolidWorksSelectionReader.Error(e.Message);
            }
        }
    }
}
