/*
 * Exposes a draw_rectangle tool that reads two opposite corners and an optional layer name, passes
 * them to the controller's DrawRectangle and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class DrawRectangleTool : AutoCADTool
    {
        public override string Name => "draw_rectangle";

        public override string Description => "Draw an axis-aligned AutoCAD DWG rectangle from two opposite corners as a closed lightweight polyline.";

        /// <summary>
        /// Only two corners are taken, so the rectangle is axis-aligned and has no rotation
        /// parameter; layerName is the only optional key.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "firstCorner", AutoCADToolSchema.Point("First rectangle corner.") },
                { "oppositeCorner", AutoCADToolSchema.Point("Opposite rectangle corner.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            new[] { "firstCorner", "oppositeCorner" });

        public DrawRectangleTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // Either diagonal pair works; for example corners (0,0) and (10,5) give the same
            // rectangle as (10,0) and (0,5).
            var result = Controller.DrawRectangle(
                ReadPoint(parameters, "firstCorner"),
                ReadPoint(parameters, "oppositeCorner"),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty));

            return AgentResult.Continue(result);
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Takes x and y from the nested object under key; for firstCorner {"x":10,"y":0} this
            // yields X 10 and Y 0.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
