/*
 * Exposes a draw_polyline tool that checks an ordered points array, reads the closed flag and an
 * optional layer name, passes them to the controller's DrawPolyline and returns its reply through
 * AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class DrawPolylineTool : AutoCADTool
    {
        public override string Name => "draw_polyline";

        public override string Description => "Draw a 2D AutoCAD DWG lightweight polyline from ordered vertices. Use closed=true for rectangles and closed outlines.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                {
                    "points",
                    ToolSchema.Array(
                        "Ordered AutoCAD polyline vertices in drawing units. Provide at least two points.",
                        AutoCADToolSchema.Point("Polyline vertex."))
                },
                { "closed", ToolSchema.Boolean("Whether AutoCAD should close the polyline from the last vertex back to the first. Defaults to false.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            new[] { "points" });

        public DrawPolylineTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // closed defaults to false, so an open outline needs no flag. Drawing the closing
            // segment from the last vertex back to the first is left to the controller.
            var result = Controller.DrawPolyline(
                ReadPoints(parameters),
                ToolParameterReader.GetBoolean(parameters, "closed", false),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty));

            return AgentResult.Continue(result);
        }

        private static System.Collections.Generic.List<AutoCADPoint> ReadPoints(
            System.Collections.Generic.Dictionary<string, object> parameters)
        {
            var items = ToolParameterReader.GetRequiredArray(parameters, "points");
            // The count is checked before any element is examined, so a one-point array fails with
            // this message even if that point is malformed.
            if (items.Length < 2)
            {
                throw new System.ArgumentException("parameters.points must contain at least two points.");
            }

            // Vertices keep their array order, which sets the order in which the polyline visits
            // them.
            var points = new System.Collections.Generic.List<AutoCADPoint>();
            for (var index = 0; index < items.Length; index++)
            {
                // Each element must be a Dictionary<string, object>. For example, with points
                // [{"x":0,"y":0}, 5], index 1 fails the cast and the message names
                // parameters.points[1].
                var point = items[index] as System.Collections.Generic.Dictionary<string, object>;
                if (point == null)
                {
                    throw new System.ArgumentException("parameters.points[" + index + "] must be an object.");
                }

                points.Add(new AutoCADPoint
                {
                    X = ToolParameterReader.GetDouble(point, "x"),
                    Y = ToolParameterReader.GetDouble(point, "y")
                });
            }

            return points;
        }
    }
}
