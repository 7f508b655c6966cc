/*
 * Exposes a list_plot_settings tool that reads an optional device name, passes it to the
 * controller's ListPlotSettings and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class ListPlotSettingsTool : AutoCADTool
    {
        public override string Name => "list_plot_settings";

        public override string Description => "List the active AutoCAD layout plot settings plus available plot devices, canonical media names for an optional device, and plot style sheets.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "deviceName", ToolSchema.String("Optional plot device or PC3 name. When supplied, media names are listed for that device.") }
            },
            new string[0]);

        public ListPlotSettingsTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // An omitted deviceName reaches the controller as an empty string. Per the schema
            // text, media names are listed only for a supplied device.
            return AgentResult.Continue(Controller.ListPlotSettings(ToolParameterReader.GetString(parameters, "deviceName", string.Empty)));
        }
    }
}
