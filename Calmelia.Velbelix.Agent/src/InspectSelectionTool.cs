/*
 * Exposes an inspect_selection tool that reads an optional item cap, passes it to the controller's
 * InspectSelection and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class InspectSelectionTool : AutoCADTool
    {
        public override string Name => "inspect_selection";

        public override string Description => "Inspect selected AutoCAD DWG entities before editing them. Returns compact handles, types, layers, colors, linetypes, lineweights, and curve lengths when available.";

        /// <summary>
        /// maxItems is bounded to 1 through 100 only in the schema, and no key is required.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "maxItems", ToolSchema.Integer("Optional maximum number of selected entities to inspect. Defaults to 20.", minimum: 1, maximum: 100) }
            },
            new string[0]);

        public InspectSelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // An absent maxItems becomes 20. A value that is given is passed on as read, without
            // clamping here.
            return AgentResult.Continue(Controller.InspectSelection(ToolParameterReader.GetInteger(parameters, "maxItems", 20)));
        }
    }
}
