/*
 * Tool named edit_sketch that takes one required sketchName argument, trims it, and asks the
 * controller to open that sketch feature for editing. The reply quotes the name the controller
 * returns rather than the text it was given.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class EditSketchTool : SolidWorksTool
    {
        public override string Name
            => "edit_sketch";

        public override string Description
            => "Select an existing sketch feature by name in the active SolidWorks document and enter sketch edit mode.";

        public override Dictionary<string, object> Parameters
            => ToolSchema.Object(new Dictionary<string, object>
            {
                { "sketchName", ToolSchema.String("Name of the sketch feature to edit, for example Sketch1.") }
            },
            new string[] { "sketchName" });

        public EditSketchTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            string sketchName = ToolParameterReader.GetString(parameters, "sketchName");
            // Whitespace-only names are rejected before the controller is called.
            if (string.IsNullOrWhiteSpace(sketchName))
            {
                throw new ArgumentException("sketchName is required.");
            }

            string selectedName = Controller.EditSketch(sketchName.Trim());
            return AgentResult.Continue("Entered sketch edit mode for '" + selectedName + "'.");
        }
    }
}
