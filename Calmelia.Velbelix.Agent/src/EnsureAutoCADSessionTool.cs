/*
 * Exposes a parameterless ensure_autocad_session tool that asks the controller for
 * EnsureAutoCADSession and returns its reply through AgentResult.Continue.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class EnsureAutoCADSessionTool : AutoCADTool
    {
        public override string Name => "ensure_autocad_session";

        public override string Description => "Check that the local AutoCAD .bundle plugin bridge is available for DWG drawing automation.";

        public override System.Collections.Generic.Dictionary<string, object> Parameters =>
            ToolSchema.EmptyObject();

        public EnsureAutoCADSessionTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(System.Collections.Generic.Dictionary<string, object> parameters)
        {
            // The parameter dictionary is not read, so any keys sent with the call have no effect.
            return AgentResult.Continue(Controller.EnsureAutoCADSession());
        }
    }
}
