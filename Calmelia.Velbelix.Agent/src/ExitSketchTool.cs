/*
 * Tool named exit_sketch that takes no arguments. It asks the controller to leave sketch edit mode
 * and returns the controller's message unchanged as a continuing result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ExitSketchTool : SolidWorksTool
    {
        public override string Name
            => "exit_sketch";

        public override string Description
            => "Exit the current sketch edit mode in the active SolidWorks document and rebuild the document.";

        public override Dictionary<string, object> Parameters
            => ToolSchema.EmptyObject();

        public ExitSketchTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            string message = Controller.ExitSketch();
            return AgentResult.Continue(message);
        }
    }
}
