/*
 * Exposes SolidWorks boss and cut revolves as an agent tool. The model picks the operation and the
 * sketch source, and may name an axis or leave the choice to the controller. Execute hands the raw
 * arguments to FeatureToolParameterReader.ReadRevolveFeature and passes the parsed request to the
 * controller. The controller's reply is returned as a continuing result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class RevolveFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "revolve_feature"; }
        }

        public override string Description
        {
            get { return "Create a SolidWorks boss or cut revolve from the current sketch, current SolidWorks selection, or a named sketch. Automatically selects a construction centerline axis from the target sketch when axisName is omitted. Angles are in degrees."; }
        }

        public override Dictionary<string, object> Parameters
        {
            // A fresh schema dictionary is built on every read, and the keys are added in the
            // order the model sees them.
            get
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add("operation", ToolSchema.StringEnum("Revolve operation: boss adds material; cut removes material.", "boss", "cut"));
                // The chosen target decides which sketch is revolved. sketchName matters only for
                // sketch_name, and the schema cannot enforce that pairing, so the reader or
                // controller must.
                values.Add("target", ToolSchema.StringEnum("Sketch source. current_sketch exits the active sketch and revolves it; current_selection uses SolidWorks' current selection; sketch_name selects sketchName.", "current_sketch", "current_selection", "sketch_name"));
                values.Add("sketchName", ToolSchema.String("Required when target is sketch_name. Example: Sketch1."));
                values.Add("axisName", ToolSchema.String("Optional revolve axis name. Omit to auto-select the best construction centerline in the target sketch."));
                // The auto order described to the model is sketch_segment, then axis, then edge;
                // that order lives outside this class.
                values.Add("axisType", ToolSchema.StringEnum("Optional axis selector type for axisName. Defaults to auto, which tries sketch_segment, axis, then edge.", "auto", "sketch_segment", "axis", "edge"));
                values.Add("direction", ToolSchema.StringEnum("Optional revolve direction. Defaults to one_direction.", "one_direction", "mid_plane", "two_direction"));
                // Per the description, an omitted angle means a full 360-degree turn, and
                // secondAngle falls back to angle when two_direction is used.
                values.Add("angle", ToolSchema.Number("Optional Direction 1 angle in degrees. Defaults to 360.", 0));
                values.Add("secondAngle", ToolSchema.Number("Optional Direction 2 angle in degrees when direction is two_direction. Defaults to angle.", 0));
                values.Add("reverse", ToolSchema.Boolean("Optional. True reverses Direction 1. Defaults to false."));
                values.Add("merge", ToolSchema.Boolean("Optional. Boss only: true merges result with existing solid bodies. Defaults to true."));
                // Leaving thinFeature out gives a solid revolve; its sub-schema comes from
                // FeatureToolSchemas.
                values.Add("thinFeature", FeatureToolSchemas.ThinFeature("Optional thin feature settings. Omit this object for a regular solid revolve."));
                values.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                // Only operation and target are required; axisName, angles and the remaining
                // settings are optional.
                return ToolSchema.Object(values, "operation", "target");
            }
        }

        public RevolveFeatureTool(ISolidWorksController controller) : base(controller) { }

        /// <summary>
        /// Makes one controller call and does not catch exceptions; the reply text is passed back
        /// unchanged.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.RevolveFeature(FeatureToolParameterReader.ReadRevolveFeature(parameters)));
        }
    }
}
