/*
 * Exposes a move_selection tool that reads one offset, passes it to the controller's MoveSelection
 * and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class MoveSelectionTool : AutoCADTool
    {
        public override string Name => "move_selection";

        public override string Description => "Move the current selected AutoCAD DWG entities by a 2D drawing-space delta. Use this after the user has selected entities to reposition.";

        /// <summary>
        /// delta is an offset, not a destination, even though it uses the point schema. For
        /// example, {"x":5,"y":-2} shifts the selection 5 units along X and 2 units down Y.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "delta", AutoCADToolSchema.Point("Move offset vector.") }
            },
            new[] { "delta" });

        public MoveSelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.MoveSelection(ReadPoint(parameters, "delta")));
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Point parsing is reused for the vector: x and y are read from the nested object.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
