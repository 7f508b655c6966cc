/*
 * Exposes a draw_circle tool that reads a center point, a radius and an optional layer name,
 * passes them to the controller's DrawCircle and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class DrawCircleTool : AutoCADTool
    {
        public override string Name => "draw_circle";

        public override string Description => "Draw a 2D AutoCAD DWG circle in the current drawing space. Coordinates and radius use drawing units.";

        /// <summary>
        /// The minimum of 0 on radius lives only in the schema; Execute passes the radius on
        /// without a range check of its own.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "center", AutoCADToolSchema.Point("Circle center point.") },
                { "radius", ToolSchema.Number("Circle radius in drawing units.", minimum: 0d) },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            new[] { "center", "radius" });

        public DrawCircleTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // An omitted layerName becomes an empty string, which the schema text describes as
            // using the current layer.
            var result = Controller.DrawCircle(
                ReadPoint(parameters, "center"),
                ToolParameterReader.GetDouble(parameters, "radius"),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty));

            return AgentResult.Continue(result);
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Builds the point from the nested object's x and y only; for example {"x":5,"y":2}
            // gives X 5 and Y 2.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
