/*
 * Exposes a join_curves tool that reads one optional flag, passes it to the controller's
 * JoinCurves and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class JoinCurvesTool : AutoCADTool
    {
        public override string Name => "join_curves";

        public override string Description => "Join connected AutoCAD curve entities in the current selection. The first selected curve is used as the primary curve.";

        /// <summary>
        /// No key is listed as required, so an empty argument object joins the curves using the
        /// defaults.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, object> Parameters => ToolSchema.Object(
            new System.Collections.Generic.Dictionary<string, object>
            {
                { "eraseJoined", ToolSchema.Boolean("Optional. True erases secondary curves that were successfully joined into the primary curve. Defaults to true.") }
            },
            new string[0]);

        public JoinCurvesTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // eraseJoined falls back to true when absent, so secondary curves are erased unless
            // the caller sends false.
            return AgentResult.Continue(Controller.JoinCurves(ToolParameterReader.GetBoolean(parameters, "eraseJoined", true)));
        }
    }
}
