/*
 * Tool named extrude_feature. Its schema marks operation, target and endCondition as required, and
 * all other fields are optional. Execute hands the raw argument dictionary to
 * FeatureToolParameterReader.ReadExtrudeFeature, passes the typed parameters it builds to the
 * controller, and returns the controller's message as a continuing result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ExtrudeFeatureTool : SolidWorksTool
    {
        public override string Name
            => "extrude_feature";

        public override string Description
            => "Create a SolidWorks boss or cut extrude from the current sketch, current SolidWorks selection, or a named sketch. Distances are in millimeters.";

        /// <summary>
        /// The schema object is rebuilt on every access of this property. The conditional needs,
        /// sketchName for sketch_name and depth for blind or mid_plane, appear only in the
        /// description text and not in the required list.
        /// </summary>
        public override Dictionary<string, object> Parameters
            => ToolSchema.Object(new Dictionary<string, object>
            {
                { "operation", ToolSchema.StringEnum("Extrude operation: boss adds material; cut removes material.", "boss", "cut") },
                { "target", ToolSchema.StringEnum("Sketch source. current_sketch exits the active sketch and extrudes it; current_selection uses SolidWorks' current selection; sketch_name selects sketchName.", "current_sketch", "current_selection", "sketch_name") },
                { "sketchName", ToolSchema.String("Required when target is sketch_name. Example: Sketch1.") },
                { "endCondition", ToolSchema.StringEnum("Extrude termination condition.", "blind", "mid_plane", "through_all", "up_to_surface", "up_to_next") },
                { "depth", ToolSchema.Number("Depth in millimeters. Required for blind and mid_plane; ignored for through_all, up_to_surface, and up_to_next unless SolidWorks needs a fallback value.", 0) },
                { "reverse", ToolSchema.Boolean("Optional. True reverses Direction 1. Defaults to false.") },
                { "merge", ToolSchema.Boolean("Optional. Boss only: true merges result with existing solid bodies. Defaults to true.") },
                { "draft", ToolSchema.Number("Optional draft angle in degrees. Positive drafts outward; negative drafts inward.") },
                { "thinFeature", FeatureToolSchemas.ThinFeature("Optional thin feature settings. Omit this object for a regular solid extrusion.") },
                { "endReferenceName", ToolSchema.String("Optional SolidWorks selection name for up_to_surface, such as a face, surface, or plane. Uses selection mark 32.") },
                { "featureName", ToolSchema.String("Optional feature name assigned after creation.") }
            },
            new string[] { "operation", "target", "endCondition" });

        public ExtrudeFeatureTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The arguments are read before the controller is called, so any exception the reader
            // throws surfaces before SolidWorks is touched.
            SolidWorksExtrudeFeatureParameters extrudeParameters = FeatureToolParameterReader.ReadExtrudeFeature(parameters);
            string message = Controller.ExtrudeFeature(extrudeParameters);
            return AgentResult.Continue(message);
        }
    }
}
