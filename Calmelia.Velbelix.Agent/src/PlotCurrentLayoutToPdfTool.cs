/*
 * Exposes a plot_current_layout_to_pdf tool that reads an output path and an optional overwrite
 * flag, passes them to the controller's PlotCurrentLayoutToPdf and returns its reply through
 * AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class PlotCurrentLayoutToPdfTool : AutoCADTool
    {
        public override string Name => "plot_current_layout_to_pdf";

        public override string Description => "Plot the active AutoCAD layout to a local PDF file using the layout's current plot settings.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "filePath", ToolSchema.String("Absolute or working-directory-relative .pdf output path.") },
                { "overwrite", ToolSchema.Boolean("Whether to overwrite an existing PDF file. Defaults to false.") }
            },
            new[] { "filePath" });

        public PlotCurrentLayoutToPdfTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // overwrite falls back to false when absent, and per the schema text an existing PDF
            // is replaced only when it is true. The path is passed on as read.
            return AgentResult.Continue(Controller.PlotCurrentLayoutToPdf(
                ToolParameterReader.GetString(parameters, "filePath"),
                ToolParameterReader.GetBoolean(parameters, "overwrite", false)));
        }
    }
}
