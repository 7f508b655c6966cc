/*
 * Base for the AutoCAD tools. It rejects a null controller at construction and keeps it for
 * subclasses. Subclasses supply the name, description and parameter schema that the registry
 * publishes, and implement Execute against the controller.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal abstract class AutoCADTool : IAutoCADTool
    {
        protected AutoCADTool(IAutoCADController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException("controller");
            }

            Controller = controller;
        }

        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract Dictionary<string, object> Parameters { get; }

        protected IAutoCADController Controller { get; private set; }

        public abstract AgentResult Execute(Dictionary<string, object> parameters);
    }
}
