/*
 * Exposes SolidWorks chamfer creation to the agent as a tool named chamfer_feature. Parameters
 * describes the accepted arguments to the caller. Execute turns the caller's argument dictionary
 * into a chamfer request through FeatureToolParameterReader and passes it to the controller
 * supplied at construction. The controller's string reply comes back wrapped in
 * AgentResult.Continue.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ChamferFeatureTool : SolidWorksTool
    {
        public override string Name
        {
            get { return "chamfer_feature"; }
        }

        public override string Description
        {
            get
            {
                return "Create a SolidWorks chamfer on named or scanned edges or vertices. Defaults to equal-distance edge chamfer. Distances are in millimeters and angles are in degrees.";
            }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The defaults stated in these descriptions are not applied here; this map only
                // describes each argument to the caller.
                var properties = new Dictionary<string, object>();
                properties.Add("selectionNames", FeatureToolSchemas.SelectionNames("Named or scanned SolidWorks edges or vertices to chamfer, such as Edge<1>@Boss-Extrude1, edge:SolidBody:1 from scan_current_model, or Vertex<1>@Boss-Extrude1."));
                properties.Add("distance", ToolSchema.Number("Primary chamfer distance in millimeters.", 0));
                // The four enum strings listed here are the only selection types the schema
                // offers; edge is the stated default.
                properties.Add("selectionType", ToolSchema.StringEnum("Optional selection type. Defaults to edge; use vertex for vertex chamfers or auto to try edge, face, then vertex.", "edge", "face", "vertex", "auto"));
                properties.Add("mode", ToolSchema.StringEnum("Optional chamfer mode. Defaults to equal_distance.", "equal_distance", "distance_angle", "distance_distance"));
                properties.Add("distance2", ToolSchema.Number("Optional second chamfer distance in millimeters for distance_distance mode. Defaults to distance.", 0));
                properties.Add("angle", ToolSchema.Number("Optional chamfer angle in degrees for distance_angle mode. Defaults to 45.", 0));
                properties.Add("flipDirection", ToolSchema.Boolean("Optional. True flips the distance-angle chamfer direction. Defaults to false."));
                properties.Add("tangentPropagation", ToolSchema.Boolean("Optional. True extends the chamfer along tangent-connected edges. Defaults to true."));
                properties.Add("keepFeatures", ToolSchema.Boolean("Optional. True asks SolidWorks to keep affected features where possible. Defaults to false for clean material-removing edge chamfers."));
                properties.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                // Only selectionNames and distance are passed after the property map, and every
                // other property is described as optional.
                return ToolSchema.Object(properties, "selectionNames", "distance");
            }
        }

        /// <summary>
        /// The controller is handed to the base class, which exposes it as Controller for Execute.
        /// </summary>
        public ChamferFeatureTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Reading the arguments and calling SolidWorks happen in one step, and the
            // controller's returned text is passed on unchanged as the tool's output.
            string result = Controller.ChamferFeature(FeatureToolParameterReader.ReadChamferFeature(parameters));
            return AgentResult.Continue(result);
        }
    }
}
