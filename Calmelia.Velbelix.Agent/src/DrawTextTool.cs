/*
 * Exposes a draw_text tool that reads an insertion point, the text, a height, an optional rotation
 * and an optional layer, passes them to the controller's DrawText and returns its reply through
 * AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class DrawTextTool : AutoCADTool
    {
        public override string Name => "draw_text";

        public override string Description => "Draw single-line AutoCAD DWG text at an insertion point. Use this for labels, room names, notes, and IDs.";

        /// <summary>
        /// insertionPoint, text and height are required, while rotationDegrees and layerName may be
        /// left out. The minimum of 0 on height is enforced only by the schema, not by Execute.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "insertionPoint", AutoCADToolSchema.Point("Text insertion point.") },
                { "text", ToolSchema.String("Single-line text content to draw.") },
                { "height", ToolSchema.Number("Text height in drawing units.", minimum: 0d) },
                { "rotationDegrees", ToolSchema.Number("Optional text rotation angle in degrees. Defaults to 0.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            new[] { "insertionPoint", "text", "height" });

        public DrawTextTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // rotationDegrees is given in degrees and defaults to 0 when absent, and any
            // conversion is left to the controller. The text is passed on as read.
            var result = Controller.DrawText(
                ReadPoint(parameters, "insertionPoint"),
                ToolParameterReader.GetString(parameters, "text"),
                ToolParameterReader.GetDouble(parameters, "height"),
                ToolParameterReader.GetDouble(parameters, "rotationDegrees", 0d),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty));

            return AgentResult.Continue(result);
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Only the nested object's x and y are read into the insertion point.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
