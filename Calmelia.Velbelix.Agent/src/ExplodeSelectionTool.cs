/*
 * Exposes an explode_selection tool that reads one optional flag, passes it to the controller's
 * ExplodeSelection and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class ExplodeSelectionTool : AutoCADTool
    {
        public override string Name => "explode_selection";

        public override string Description => "Explode the current selected AutoCAD DWG entities into their component entities. Defaults to erasing originals after successful explode.";

        /// <summary>
        /// No key is listed in the required array, so the tool can be called with an empty argument
        /// object.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "eraseOriginals", ToolSchema.Boolean("Optional. True erases each original entity after it explodes successfully. Defaults to true.") }
            },
            new string[0]);

        public ExplodeSelectionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // eraseOriginals falls back to true, so originals are erased unless the caller sends
            // false.
            return AgentResult.Continue(Controller.ExplodeSelection(ToolParameterReader.GetBoolean(parameters, "eraseOriginals", true)));
        }
    }
}
