/*
 * Exposes a parameterless list_layouts tool that returns the controller's ListLayouts reply
 * through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class ListLayoutsTool : AutoCADTool
    {
        public override string Name => "list_layouts";

        public override string Description => "List layouts in the active AutoCAD DWG, including the current layout and tab order.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters =>
            ToolSchema.EmptyObject();

        public ListLayoutsTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // The dictionary is ignored, so any arguments the caller sends are dropped without
            // error.
            return AgentResult.Continue(Controller.ListLayouts());
        }
    }
}
