/*
 * Agent tool that takes no arguments and asks the controller for a new SolidWorks part document.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class NewPartTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "new_part"; }
        }

        public override string Description
        {
            get { return "Create a new SolidWorks part document."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get { return ToolSchema.EmptyObject(); }
        }

        public NewPartTool(ISolidWorksController controller) : base(controller) { }

        /// <summary>
        /// The parameters are ignored, and the reply text is fixed; it is returned only once
        /// NewPart comes back without throwing.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            Controller.NewPart();
            return AgentResult.Continue("Created a new part document.");
        }
    }
}
