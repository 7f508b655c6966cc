/*
 * Exposes a parameterless list_layers tool that returns the controller's ListLayers reply through
 * AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class ListLayersTool : AutoCADTool
    {
        public override string Name => "list_layers";

        public override string Description => "List AutoCAD DWG layers, including names and basic state, before creating or moving drawing entities.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters =>
            ToolSchema.EmptyObject();

        public ListLayersTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // No parameters are read. The layer names returned are what the layerName arguments of
            // the drawing tools refer to.
            return AgentResult.Continue(Controller.ListLayers());
        }
    }
}
