/*
 * Exposes the SolidWorks mirror operation as an agent tool. Name and Description identify it to
 * the model, and Parameters gives the schema the model fills in. Execute hands the raw arguments
 * to FeatureToolParameterReader.ReadMirrorFeature, passes the parsed request to the controller,
 * and wraps the controller's reply as a continuing result so the agent keeps going.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class MirrorFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "mirror_feature"; }
        }

        public override string Description
        {
            get { return "Create a SolidWorks mirror feature from exact scanned feature, face, or body names about a reference plane or planar face."; }
        }

        public override Dictionary<string, object> Parameters
        {
            // A new schema dictionary is built on every read, so changes to one returned copy do
            // not reach later ones.
            get
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                values.Add("mirrorPlane", ToolSchema.String("Reference plane or planar face to mirror about. Standard aliases front, top, and right are accepted."));
                // Names must be exact scanned names; the examples show the feature, face,
                // scan-selector and body forms the model may send.
                values.Add("selectionNames", FeatureToolSchemas.SelectionNames("Exact scanned SolidWorks features, faces, or bodies to mirror, such as Boss-Extrude1 only if scan_current_model returned it, Face<1>@Boss-Extrude1, face:SolidBody:1, or SolidBody."));
                values.Add("selectionType", ToolSchema.StringEnum("Optional mirrored object type. Defaults to auto; set body to force body mirror.", "auto", "feature", "face", "body"));
                // The retry promised here is not done in Execute, which makes exactly one
                // controller call.
                values.Add("geometryPattern", ToolSchema.Boolean("Optional. True mirrors only feature geometry for speed and simpler dependencies; if SolidWorks rejects it, mirror_feature retries once as a regular mirror. Defaults to false."));
                values.Add("merge", ToolSchema.Boolean("Optional body mirror setting. True merges mirrored solid bodies when possible. Defaults to false."));
                values.Add("knit", ToolSchema.Boolean("Optional surface-body mirror setting. True knits seed and mirrored surfaces. Defaults to false."));
                values.Add("propagateVisualProperties", ToolSchema.Boolean("Optional. True propagates colors and visual properties when SolidWorks exposes that setting. Defaults to true."));
                values.Add("scope", ToolSchema.StringEnum("Optional feature scope for multibody parts. Defaults to all_bodies.", "all_bodies", "selected_bodies_auto", "selected_bodies"));
                values.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                // Only mirrorPlane and selectionNames are required; every other key may be left
                // out.
                return ToolSchema.Object(values, "mirrorPlane", "selectionNames");
            }
        }

        public MirrorFeatureTool(ISolidWorksController controller) : base(controller) { }

        /// <summary>
        /// Returns Continue with whatever text the controller reports; exceptions from parsing or
        /// from the controller are not caught here.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.MirrorFeature(FeatureToolParameterReader.ReadMirrorFeature(parameters)));
        }
    }
}
