/*
 * Exposes an "annular_wedge_feature" action for a SolidWorks boss shaped as a ring sector. All
 * parameter parsing is handed to FeatureToolParameterReader.ReadAnnularWedgeFeature. The resulting
 * request goes to the controller, and its message is returned as a continuing result. The limits
 * written in the schema, such as an angle width between 0 and 360 and 1 to 96 arc segments, are
 * declared here, but this class applies no checks of its own.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AnnularWedgeFeatureTool : SolidWorksTool
    {
        public override string Name => "annular_wedge_feature";

        public override string Description =>
            "Create a SolidWorks annular sector/wedge boss feature from inner radius, outer radius, center angle, angle width, and depth. Use it for spiral stair treads, fan blades, sector plates, and other arc-bounded slabs. Defaults merge=false so repeated treads remain separate solid bodies.";

        /// <summary>
        /// Four values are required: both radii, angle width and depth. The center, center angle,
        /// arc segment count, merge flag, target and feature name are optional, with the defaults
        /// stated in their descriptions. The integer schema bounds arcSegments to 1 through 96.
        /// </summary>
        public override Dictionary<string, object> Parameters => ToolSchema.Object(
            new Dictionary<string, object>
            {
                { "innerRadius", ToolSchema.Number("Inner radius in millimeters.", 0) },
                { "outerRadius", ToolSchema.Number("Outer radius in millimeters.", 0) },
                { "centerAngle", ToolSchema.Number("Optional sector center angle in degrees. Defaults to 0.") },
                { "angleWidth", ToolSchema.Number("Sector angle width in degrees. Must be greater than 0 and less than 360.", 0) },
                { "depth", ToolSchema.Number("Boss extrusion depth in millimeters.", 0) },
                { "center", SketchToolSchemas.Point("Optional sector center in sketch coordinates, in millimeters. Defaults to the sketch origin.") },
                { "arcSegments", ToolSchema.Integer("Optional number of straight segments used to approximate each arc. Defaults to 8.", 1, 96) },
                { "merge", ToolSchema.Boolean("Optional. True merges the boss with touching bodies. Defaults to false for repeated multibody treads.") },
                { "targetName", ToolSchema.String("Optional sketch target. Use front, top, right, an exact reference plane name, or a planar face selection name. Defaults to front.") },
                { "featureName", ToolSchema.String("Optional feature name assigned after creation.") }
            },
            "innerRadius",
            "outerRadius",
            "angleWidth",
            "depth");

        public AnnularWedgeFeatureTool(ISolidWorksController controller) : base(controller)
        {
        }

        /// <summary>
        /// Parsing finishes before the controller is called, so a parameter problem found by the
        /// reader stops the action before SolidWorks is touched.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            var request = FeatureToolParameterReader.ReadAnnularWedgeFeature(parameters);
            return AgentResult.Continue(Controller.AnnularWedgeFeature(request));
        }
    }
}
