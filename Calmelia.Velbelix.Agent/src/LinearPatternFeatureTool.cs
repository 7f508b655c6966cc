/*
 * Exposes SolidWorks linear-pattern creation as an agent tool named linear_pattern_feature.
 * Parameters describes the accepted arguments as a schema object with per-property descriptions.
 * Execute turns the raw argument dictionary into a typed request through
 * FeatureToolParameterReader, passes it to the controller, and wraps the controller's result in
 * AgentResult.Continue. The defaults named in the descriptions appear only as text in this class;
 * applying them is left to the reader and controller.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class LinearPatternFeatureTool : SolidWorksTool
    {
        public LinearPatternFeatureTool(ISolidWorksController controller) : base(controller) { }

        public override string Name { get { return "linear_pattern_feature"; } }

        public override string Description
        {
            get { return "Create a SolidWorks linear pattern feature from exact scanned feature, face, or body names using one or two direction references."; }
        }

        /// <summary>
        /// Builds a new schema on each read. selectionNames and direction1 are passed to
        /// ToolSchema.Object after the property map, matching the descriptions that call them
        /// required.
        /// </summary>
        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                properties.Add("selectionNames", FeatureToolSchemas.SelectionNames("Exact scanned SolidWorks features, faces, or bodies to pattern, such as Boss-Extrude1 only if scan_current_model returned it, Face<1>@Boss-Extrude1, face:SolidBody:1, or SolidBody. Scan face selectors are preferred for face patterns."));
                properties.Add("selectionType", ToolSchema.StringEnum("Optional seed object type. Defaults to auto; set body to force body pattern.", "auto", "feature", "face", "body"));
                // direction1 and direction2 share one schema shape: a direction reference, an
                // instance count and a spacing.
                properties.Add("direction1", FeatureToolSchemas.LinearPatternDirection("Required first pattern direction reference, instance count, and spacing."));
                properties.Add("direction2", FeatureToolSchemas.LinearPatternDirection("Optional second pattern direction for a two-direction pattern."));
                properties.Add("geometryPattern", ToolSchema.Boolean("Optional. True copies only feature geometry for speed and simpler dependencies when SolidWorks accepts it; unsupported requests automatically fall back to regular pattern. Defaults to false."));
                properties.Add("varySketch", ToolSchema.Boolean("Optional. True enables SolidWorks Vary Sketch behavior when the seed and direction support it; unsupported requests automatically fall back to standard sketch behavior. Defaults to false."));
                properties.Add("propagateVisualProperties", ToolSchema.Boolean("Optional. True propagates colors and visual properties when SolidWorks exposes that setting. Defaults to true."));
                properties.Add("scope", ToolSchema.StringEnum("Optional feature scope for multibody parts. Defaults to all_bodies.", "all_bodies", "selected_bodies_auto", "selected_bodies"));
                properties.Add("featureName", ToolSchema.String("Optional feature name assigned after creation."));
                return ToolSchema.Object(properties, "selectionNames", "direction1");
            }
        }

        /// <summary>
        /// Reading and validating the parameters is left to FeatureToolParameterReader; this method
        /// only connects the reader, the controller and the result wrapper.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.LinearPatternFeature(FeatureToolParameterReader.ReadLinearPatternFeature(parameters)));
        }
    }
}
