/*
 * Exposes a new_drawing tool that reads an optional template path, passes it to the controller's
 * NewDrawing and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class NewDrawingTool : AutoCADTool
    {
        public override string Name => "new_drawing";

        public override string Description => "Create a new AutoCAD DWG document from an optional drawing template before drafting.";

        /// <summary>
        /// Per its schema text, templatePath may be a full .dwt path or a bare template name.
        /// Because the required array is empty, no argument is needed.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "templatePath", ToolSchema.String("Optional AutoCAD .dwt template path or template name. Leave empty to use acad.dwt.") }
            },
            new string[0]);

        public NewDrawingTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // templatePath is optional; an empty value uses acad.dwt.
            return AgentResult.Continue(Controller.NewDrawing(ToolParameterReader.GetString(parameters, "templatePath", string.Empty)));
        }
    }
}
