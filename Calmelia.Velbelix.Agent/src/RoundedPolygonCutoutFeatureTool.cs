/*
 * Exposes a rounded convex polygon cut as an agent tool. The model gives ordered vertices and a
 * corner radius, plus optional termination settings and a sketch target. Execute hands the raw
 * arguments to FeatureToolParameterReader.ReadRoundedPolygonCutoutFeature and sends the parsed
 * request to the controller. The reply is returned as a continuing result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class RoundedPolygonCutoutFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "rounded_polygon_cutout_feature"; }
        }

        public override string Description
        {
            get { return "Create a SolidWorks cut extrude from an ordered convex polygon with tangent rounded corners. Use it for rounded triangular lightening cutouts, access windows, and other rounded polygon cutouts instead of manually drawing lines and arcs."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                // Vertices are sketch-space millimeter points in boundary order, either direction.
                // Convexity is stated to the model, not checked here.
                values.Add("vertices", ToolSchema.Array("Ordered convex polygon vertices in sketch-space millimeters. Provide clockwise or counterclockwise boundary order.", SketchToolSchemas.Point("Polygon vertex in sketch coordinates.")));
                values.Add("cornerRadius", ToolSchema.Number("Tangent corner radius in millimeters.", 0));
                // The default is through_all, so depth can be left out. Blind and mid_plane need
                // depth, and the schema itself cannot require it.
                values.Add("endCondition", ToolSchema.StringEnum("Optional cut termination condition. Defaults to through_all.", "blind", "mid_plane", "through_all", "up_to_next"));
                values.Add("depth", ToolSchema.Number("Optional cut depth in millimeters. Required for blind and mid_plane.", 0));
                values.Add("reverse", ToolSchema.Boolean("Optional. True reverses Direction 1. Defaults to false."));
                // Without targetName, the description tells the model that the front plane is
                // used.
                values.Add("targetName", ToolSchema.String("Optional sketch target. Use front, top, right, an exact reference plane name, or a planar face selection name. Defaults to front."));
                values.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                // vertices and cornerRadius are the only required keys; there is no operation key
                // because this tool always cuts.
                return ToolSchema.Object(values, "vertices", "cornerRadius");
            }
        }

        public RoundedPolygonCutoutFeatureTool(ISolidWorksController controller) : base(controller) { }

        /// <summary>
        /// Makes one controller call with no exception handling, returning its text unchanged.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.RoundedPolygonCutoutFeature(FeatureToolParameterReader.ReadRoundedPolygonCutoutFeature(parameters)));
        }
    }
}
