/*
 * Exposes a parameterless delete_selection tool whose Execute ignores its dictionary and returns
 * the controller's DeleteSelection reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class DeleteSelectionTool : AutoCADTool
    {
        public override string Name => "delete_selection";

        public override string Description => "Delete the current selected AutoCAD DWG entities. Use only when the user clearly wants the selected entities removed from the drawing.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters =>
            ToolSchema.EmptyObject();

        public DeleteSelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // Nothing here narrows what is deleted; the target is whatever the controller treats
            // as the current selection.
            return AgentResult.Continue(Controller.DeleteSelection());
        }
    }
}
