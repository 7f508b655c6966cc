/*
 * Exposes a draw_arc tool that turns three points and an optional layer name into a call to the
 * controller's DrawArc, returning its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class DrawArcTool : AutoCADTool
    {
        public override string Name => "draw_arc";

        public override string Description => "Draw a 2D AutoCAD DWG arc from start point, point-on-arc, and end point. Use this for door swings, curved paths, and bend outlines.";

        /// <summary>
        /// The arc is fixed by three points rather than by a center and radius. pointOnArc is the
        /// point it passes through between start and end, and layerName is the only key that is not
        /// required.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "start", AutoCADToolSchema.Point("Arc start point.") },
                { "pointOnArc", AutoCADToolSchema.Point("Point that the arc passes through between start and end.") },
                { "end", AutoCADToolSchema.Point("Arc end point.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            new[] { "start", "pointOnArc", "end" });

        public DrawArcTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // An omitted layerName reaches DrawArc as an empty string, which the schema text
            // describes as using the current layer.
            var result = Controller.DrawArc(
                ReadPoint(parameters, "start"),
                ReadPoint(parameters, "pointOnArc"),
                ReadPoint(parameters, "end"),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty));

            return AgentResult.Continue(result);
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Reads x and y from the nested object under key; other members of that object are not
            // read.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
