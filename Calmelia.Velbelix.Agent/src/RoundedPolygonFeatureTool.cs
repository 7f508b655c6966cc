/*
 * Exposes a rounded convex polygon extrude as an agent tool that can add or remove material. It
 * differs from the cutout tool in having an operation choice that defaults to boss, a blind
 * default end condition, and a merge flag. Execute parses the arguments with
 * FeatureToolParameterReader.ReadRoundedPolygonFeature and sends the request to the controller.
 * The controller's reply comes back as a continuing result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class RoundedPolygonFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "rounded_polygon_feature"; }
        }

        public override string Description
        {
            get { return "Create a SolidWorks boss or cut extrude from an ordered convex polygon with tangent rounded corners. Use boss for rounded-rectangle box footprints and cut for rounded windows."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> values = new Dictionary<string, object>();
                // Operation is optional and described as defaulting to boss, so a request with no
                // operation adds material.
                values.Add("operation", ToolSchema.StringEnum("Feature operation. Defaults to boss.", "boss", "cut"));
                values.Add("vertices", ToolSchema.Array("Ordered convex polygon vertices in sketch-space millimeters. Provide clockwise or counterclockwise boundary order.", SketchToolSchemas.Point("Polygon vertex in sketch coordinates.")));
                values.Add("cornerRadius", ToolSchema.Number("Tangent corner radius in millimeters.", 0));
                // The default end condition here is blind, unlike the cutout tool's through_all,
                // so a boss usually needs depth.
                values.Add("endCondition", ToolSchema.StringEnum("Optional extrude termination condition. Defaults to blind.", "blind", "mid_plane", "through_all", "up_to_next"));
                values.Add("depth", ToolSchema.Number("Optional extrude depth in millimeters. Required for blind and mid_plane.", 0));
                values.Add("reverse", ToolSchema.Boolean("Optional. True reverses Direction 1. Defaults to false."));
                // Merge applies only to boss, per the description; with cut it has no stated
                // effect.
                values.Add("merge", ToolSchema.Boolean("Optional boss-only merge behavior. Defaults to true."));
                values.Add("targetName", ToolSchema.String("Optional sketch target. Use front, top, right, an exact reference plane name, or a planar face selection name. Defaults to front."));
                values.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                // Only vertices and cornerRadius are required, so operation, depth and target may
                // all be left out.
                return ToolSchema.Object(values, "vertices", "cornerRadius");
            }
        }

        public RoundedPolygonFeatureTool(ISolidWorksController controller) : base(controller) { }

        /// <summary>
        /// Makes one controller call with no exception handling, returning its text unchanged.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.RoundedPolygonFeature(FeatureToolParameterReader.ReadRoundedPolygonFeature(parameters)));
        }
    }
}
