/*
 * Exposes a parameterless get_autocad_selection tool that returns the controller's
 * GetAutoCADSelection reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class GetAutoCADSelectionTool : AutoCADTool
    {
        public override string Name => "get_autocad_selection";

        public override string Description => "Read the current AutoCAD selection set so later DWG tools can modify the intended entities.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters =>
            ToolSchema.EmptyObject();

        public GetAutoCADSelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // The incoming dictionary is ignored; what counts as the selection is decided entirely
            // by the controller.
            return AgentResult.Continue(Controller.GetAutoCADSelection());
        }
    }
}
