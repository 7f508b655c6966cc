/*
 * Exposes an open_drawing tool that reads a DWG path and an optional read-only flag, passes them
 * to the controller's OpenDrawing and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class OpenDrawingTool : AutoCADTool
    {
        public override string Name => "open_drawing";

        public override string Description => "Open an existing local AutoCAD DWG document so the model can scan, edit, or save it.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "filePath", ToolSchema.String("Absolute or working-directory-relative .dwg file path to open.") },
                { "readOnly", ToolSchema.Boolean("Open the DWG read-only when true; default false for editable drawings.") }
            },
            new[] { "filePath" });

        public OpenDrawingTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // The path is passed on as read, with no resolution of relative paths here. readOnly
            // defaults to false, so drawings open editable unless the caller asks otherwise.
            return AgentResult.Continue(Controller.OpenDrawing(
                ToolParameterReader.GetString(parameters, "filePath"),
                ToolParameterReader.GetBoolean(parameters, "readOnly", false)));
        }
    }
}
