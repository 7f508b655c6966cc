/*
 * Exposes an insert_block tool that reads a block name, an insertion point, and optional scale,
 * rotation and layer, passes them to the controller's InsertBlock and returns its reply through
 * AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class InsertBlockTool : AutoCADTool
    {
        public override string Name => "insert_block";

        public override string Description => "Insert an existing AutoCAD DWG block definition as a block reference. Use this for symbols, doors, windows, fixtures, and reusable details already defined in the drawing.";

        /// <summary>
        /// blockName must name a definition already in the drawing, of the kind list_blocks
        /// reports. scale is a single uniform factor, and its minimum of 0 lives only in the
        /// schema.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "blockName", ToolSchema.String("Name of an existing block definition in the current drawing.") },
                { "insertionPoint", AutoCADToolSchema.Point("Block insertion point.") },
                { "scale", ToolSchema.Number("Optional uniform insertion scale. Defaults to 1.", minimum: 0d) },
                { "rotationDegrees", ToolSchema.Number("Optional block rotation angle in degrees. Defaults to 0.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            new[] { "blockName", "insertionPoint" });

        public InsertBlockTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // Defaults are scale 1 and rotation 0 degrees, so a call with only blockName and
            // insertionPoint places the block at its defined size and orientation. An omitted
            // layerName goes through as an empty string.
            var result = Controller.InsertBlock(
                ToolParameterReader.GetString(parameters, "blockName"),
                ReadPoint(parameters, "insertionPoint"),
                ToolParameterReader.GetDouble(parameters, "scale", 1d),
                ToolParameterReader.GetDouble(parameters, "rotationDegrees", 0d),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty));

            return AgentResult.Continue(result);
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Reads x and y from the nested insertionPoint object; for {"x":3,"y":4} the block is
            // placed at X 3 and Y 4.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
