using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Base class for every SolidWorks tool: it holds the controller and leaves the name, the JSON
    /// schema and the execution to each subclass.
    /// </summary>
    internal abstract class SolidWorksTool : ISolidWorksTool
    {
        protected SolidWorksTool(ISolidWorksController controller)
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

        protected ISolidWorksController Controller { get; private set; }

        public abstract AgentResult Execute(Dictionary<string, object> parameters);
    }
}
