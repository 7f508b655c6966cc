/*
 * Agent tool that creates an offset reference plane from a standard plane, a named plane or a
 * planar face. Execute reads its four arguments directly, with no separate parser, and passes them
 * to the controller. The controller's reply becomes the continuing result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ReferencePlaneFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "reference_plane_feature"; }
        }

        public override string Description
        {
            get { return "Create an offset SolidWorks reference plane from a standard plane, an exact reference plane name, or a planar face selector from scan_current_model. Use this when a feature needs a sketch plane at an exact model offset, such as a centered rib/gusset or a hole on a vertical face. Distances are in millimeters."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // referenceName and offsetDistance are the only required keys.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "referenceName", ToolSchema.String("Reference plane or planar face to offset from. Use front, top, right, an exact reference plane name, a SolidWorks face selection name, or a scan selector such as face:SolidBody:1.") },
                    { "offsetDistance", ToolSchema.Number("Offset distance in millimeters. Must be greater than 0.", 0) },
                    { "reverse", ToolSchema.Boolean("Optional. True flips the offset direction. Defaults to false.") },
                    { "featureName", ToolSchema.String("Optional feature name assigned after creation.") }
                }, "referenceName", "offsetDistance");
            }
        }

        public ReferencePlaneFeatureTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // referenceName is read with no default, featureName defaults to null, and reverse
            // defaults to false when absent.
            string referenceName = ToolParameterReader.GetString(parameters, "referenceName");
            // The distance is passed in the millimeters the schema asks for, with no range check
            // here, so a value of 0 or below reaches the controller as given.
            double offsetDistance = ToolParameterReader.GetDouble(parameters, "offsetDistance");
            bool reverse = ToolParameterReader.GetBoolean(parameters, "reverse", false);
            string featureName = ToolParameterReader.GetString(parameters, "featureName", null);
            // Both names are trimmed null-safely, so surrounding spaces are removed while a
            // missing featureName stays null.
            return AgentResult.Continue(Controller.ReferencePlaneFeature(referenceName?.Trim(), offsetDistance, reverse, featureName?.Trim()));
        }
    }
}
