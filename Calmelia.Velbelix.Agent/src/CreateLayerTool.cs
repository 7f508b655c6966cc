/*
 * Exposes create_layer as a tool, with layerName required and colorIndex optional. Execute passes
 * both values to the controller's CreateLayer and wraps the returned text in a Continue result.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class CreateLayerTool : AutoCADTool
    {
        public CreateLayerTool(IAutoCADController controller)
            : base(controller)
        {
        }

        public override string Name
        {
            get { return "create_layer"; }
        }

        public override string Description
        {
            get
            {
                return "Create or update an AutoCAD DWG layer before drawing entities on it. Uses AutoCAD ACI color indexes.";
            }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The integer schema advertises 1 to 255 for colorIndex. Only layerName is listed
                // as required.
                return ToolSchema.Object(new Dictionary<string, object>
                {
                    { "layerName", ToolSchema.String("AutoCAD layer name to create or update.") },
                    { "colorIndex", ToolSchema.Integer("Optional AutoCAD ACI color index, 1-255. Defaults to 7.", 1, 255) }
                }, "layerName");
            }
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // 7 is passed as the colorIndex fallback, matching the default stated in the schema.
            return AgentResult.Continue(Controller.CreateLayer(
                ToolParameterReader.GetString(parameters, "layerName"),
                ToolParameterReader.GetInteger(parameters, "colorIndex", 7)));
        }
    }
}
