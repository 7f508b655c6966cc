/*
 * Exposes a simplified gear boss as an agent tool. The Parameters schema lists the inputs for both
 * an external gear and an internal ring gear but requires only kind, teeth and faceWidth; which
 * diameter fields apply depends on kind. Execute hands the raw dictionary to
 * FeatureToolParameterReader.ReadSimplifiedSpurGearFeature, which builds the request object. It
 * then returns the controller's result text to the agent as a continuing result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SimplifiedSpurGearFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "simplified_spur_gear_feature"; }
        }

        public override string Description
        {
            get { return "Create a simplified straight-sided trapezoidal gear boss feature. Use kind=external for sun/planet gears or kind=internal_ring for inward-facing ring gear teeth. Defaults merge=false so planetary gears remain separate solid bodies."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                properties.Add("kind", ToolSchema.StringEnum("Gear kind. external creates an outside-tooth gear; internal_ring creates a ring gear with inward-facing teeth.", "external", "internal_ring"));
                // The schema limits teeth to 3 through 400 and gives each length a minimum of 0.
                // This class checks nothing beyond these bounds itself, and relations such as the
                // ring root diameter exceeding the ring tip diameter appear only in the
                // descriptions.
                properties.Add("teeth", ToolSchema.Integer("Number of straight-sided trapezoidal teeth.", 3, 400));
                properties.Add("faceWidth", ToolSchema.Number("Gear thickness in millimeters.", 0));
                properties.Add("pitchDiameter", ToolSchema.Number("Optional reference pitch diameter in millimeters for reporting/checking. The visible tooth form is controlled by root/tip diameters.", 0));
                properties.Add("externalRootDiameter", ToolSchema.Number("For kind=external, root diameter in millimeters.", 0));
                properties.Add("externalOutsideDiameter", ToolSchema.Number("For kind=external, outside tooth-tip diameter in millimeters.", 0));
                properties.Add("ringOutsideDiameter", ToolSchema.Number("For kind=internal_ring, outside ring diameter in millimeters.", 0));
                properties.Add("ringInternalRootDiameter", ToolSchema.Number("For kind=internal_ring, internal root diameter in millimeters. This is larger than ringInternalTipDiameter.", 0));
                properties.Add("ringInternalTipDiameter", ToolSchema.Number("For kind=internal_ring, internal inward tooth-tip diameter in millimeters. This is smaller than ringInternalRootDiameter.", 0));
                properties.Add("boreDiameter", ToolSchema.Number("Optional center through-bore diameter in millimeters for external gears.", 0));
                properties.Add("center", SketchToolSchemas.Point("Optional gear center in sketch coordinates, in millimeters. Defaults to the sketch origin."));
                properties.Add("rotation", ToolSchema.Number("Optional tooth-center rotation in degrees. Defaults to 0."));
                // Described as defaulting to false, so that separately built gears stay distinct
                // bodies; passing true fuses the boss with touching bodies.
                properties.Add("merge", ToolSchema.Boolean("Optional. True merges the boss with touching bodies. Defaults to false for multibody planetary assemblies."));
                properties.Add("targetName", ToolSchema.String("Optional sketch target. Use front, top, right, an exact reference plane name, or a planar face selection name. Defaults to front."));
                properties.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                return ToolSchema.Object(properties, "kind", "teeth", "faceWidth");
            }
        }

        public SimplifiedSpurGearFeatureTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Reading the parameters and building the request happen in the reader, and any
            // exception it throws leaves Execute before the controller is called.
            SolidWorksSimplifiedSpurGearFeatureParameters request = FeatureToolParameterReader.ReadSimplifiedSpurGearFeature(parameters);
            return AgentResult.Continue(Controller.SimplifiedSpurGearFeature(request));
        }
    }
}
