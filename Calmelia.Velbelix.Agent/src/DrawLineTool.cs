/*
 * Exposes a draw_line tool that reads start and end points and an optional layer name, passes them
 * to the controller's DrawLine and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class DrawLineTool : AutoCADTool
    {
        public override string Name => "draw_line";

        public override string Description => "Draw a 2D AutoCAD DWG line in model space or the bridge-selected drawing space. Coordinates use drawing units.";

        /// <summary>
        /// start and end are required; layerName is optional and is the only parameter that is not
        /// a point.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "start", AutoCADToolSchema.Point("Line start point.") },
                { "end", AutoCADToolSchema.Point("Line end point.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            new[] { "start", "end" });

        public DrawLineTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // An omitted layerName is passed as an empty string, which the schema text says means
            // the current layer.
            var result = Controller.DrawLine(
                ReadPoint(parameters, "start"),
                ReadPoint(parameters, "end"),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty));

            return AgentResult.Continue(result);
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Copies only x and y from the nested point object into an AutoCADPoint, so the line
            // stays two-dimensional, as the description states.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
