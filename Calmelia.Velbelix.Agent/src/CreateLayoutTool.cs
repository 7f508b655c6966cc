/*
 * Exposes create_layout as a tool with one required layoutName. Execute forwards the name to the
 * controller's CreateLayout and returns the result as a Continue result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class CreateLayoutTool : AutoCADTool
    {
        public CreateLayoutTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override string Name
        {
            get { return "create_layout"; }
        }

        public override string Description
        {
            get
            {
                return "Create a new AutoCAD paper layout and make it current for subsequent viewport, annotation, plotting, or export operations.";
            }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // layoutName is the only property and is required. Uniqueness is not checked in
                // this class.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "layoutName", ToolSchema.String("Unique paper layout name to create, such as Sheet A101.") }
                }, "layoutName");
            }
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.CreateLayout(
                ToolParameterReader.GetString(parameters, "layoutName")));
        }
    }
}
