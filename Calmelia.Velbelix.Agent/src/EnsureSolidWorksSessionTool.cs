/*
 * Tool named ensure_solidworks_session that takes no arguments. It calls the controller's
 * EnsureSolidWorksSession and returns the session's display text as a continuing result. Reusing,
 * attaching to or starting SolidWorks is all left to the controller.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class EnsureSolidWorksSessionTool : SolidWorksTool
    {
        public override string Name
            => "ensure_solidworks_session";

        public override string Description
            => "Ensure a usable SolidWorks session. Reuse a live cached session, attach to a running instance, or start and bind a new instance when no SolidWorks process is running; returns the session source, version/build information, process IDs, startup state, and active document.";

        public override Dictionary<string, object> Parameters
            => ToolSchema.EmptyObject();

        public EnsureSolidWorksSessionTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            var session = Controller.EnsureSolidWorksSession();
            return AgentResult.Continue(session.ToDisplayText());
        }
    }
}
