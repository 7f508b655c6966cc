/*
 * Exposes an offset_curve tool that reads a signed distance and an optional layer name, passes
 * them to the controller's OffsetCurve and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class OffsetCurveTool : AutoCADTool
    {
        public override string Name => "offset_curve";

        public override string Description => "Offset the current selected AutoCAD DWG curve entities by a signed distance. Creates offset copies and leaves the source curves unchanged.";

        /// <summary>
        /// distance has no minimum because its sign chooses the side, so -2 and 2 offset by the
        /// same amount to opposite sides of each curve.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "distance", ToolSchema.Number("Signed offset distance in drawing units. Positive and negative values offset to opposite sides based on curve orientation.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name for the offset curves. Omit to keep each source curve layer.") }
            },
            new[] { "distance" });

        public OffsetCurveTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // An omitted layerName is sent as an empty string, which the schema text says keeps
            // each source curve's layer.
            return AgentResult.Continue(Controller.OffsetCurve(
                ToolParameterReader.GetDouble(parameters, "distance"),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty)));
        }
    }
}
