/*
 * Exposes a mirror_selection tool that reads two points on a mirror line and an optional erase
 * flag, passes them to the controller's MirrorSelection and returns its reply through
 * AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class MirrorSelectionTool : AutoCADTool
    {
        public override string Name => "mirror_selection";

        public override string Description => "Mirror the current selected AutoCAD DWG entities across a 2D drawing-space line. Defaults to keeping originals and creating mirrored copies.";

        /// <summary>
        /// The two points define a whole line, not a bounded segment. For example, (0,0) and (0,10)
        /// make the vertical line x = 0 the mirror axis.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "firstPoint", AutoCADToolSchema.Point("First point on the mirror line.") },
                { "secondPoint", AutoCADToolSchema.Point("Second point on the mirror line.") },
                { "eraseOriginals", ToolSchema.Boolean("Optional. True mirrors the original entities instead of keeping originals and creating mirrored copies. Defaults to false.") }
            },
            new[] { "firstPoint", "secondPoint" });

        public MirrorSelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // eraseOriginals defaults to false here, the reverse of explode_selection, so
            // originals are kept unless the caller sends true.
            return AgentResult.Continue(Controller.MirrorSelection(
                ReadPoint(parameters, "firstPoint"),
                ReadPoint(parameters, "secondPoint"),
                ToolParameterReader.GetBoolean(parameters, "eraseOriginals", false)));
        }

        private static AutoCADPoint ReadPoint(
            System.Collections.Generic.Dictionary<string, object> parameters,
            string key)
        {
            // Reads only x and y from the nested point object.
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint
            {
                X = ToolParameterReader.GetDouble(point, "x"),
                Y = ToolParameterReader.GetDouble(point, "y")
            };
        }
    }
}
