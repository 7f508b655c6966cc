/*
 * Exposes an "add_aligned_dimension" action that turns three required point objects and two
 * optional strings into one controller call that places an aligned dimension. The schema declares
 * the inputs. Execute reads them in the order the controller takes them and wraps the controller's
 * returned message in a continuing result.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AddAlignedDimensionTool : AutoCADTool
    {
        public override string Name => "add_aligned_dimension";
        public override string Description => "Add an AutoCAD DWG aligned dimension between two points. Use this to annotate true distance along angled or horizontal geometry.";

        /// <summary>
        /// Only the three points are required. When dimensionText or layerName is omitted, Execute
        /// passes an empty string for it.
        /// </summary>
        public override Dictionary<string, object> Parameters => ToolSchema.Object(
            new Dictionary<string, object>
            {
                { "firstPoint", AutoCADToolSchema.Point("First extension line origin point.") },
                { "secondPoint", AutoCADToolSchema.Point("Second extension line origin point.") },
                { "dimensionLinePoint", AutoCADToolSchema.Point("Point locating the dimension line.") },
                { "dimensionText", ToolSchema.String("Optional dimension text override. Omit or leave empty to use the measured value.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            "firstPoint",
            "secondPoint",
            "dimensionLinePoint");

        public AddAlignedDimensionTool(IAutoCADController controller) : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The points are read before the call, so a missing or malformed point stops the
            // action before the controller is reached.
            return AgentResult.Continue(Controller.AddAlignedDimension(
                ReadPoint(parameters, "firstPoint"),
                ReadPoint(parameters, "secondPoint"),
                ReadPoint(parameters, "dimensionLinePoint"),
                ToolParameterReader.GetString(parameters, "dimensionText", string.Empty),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty)));
        }

        /// <summary>
        /// Only the x and y members of the named object are read, so any z value the caller sends
        /// is ignored. The required-object lookup is delegated to
        /// ToolParameterReader.GetRequiredObject.
        /// </summary>
        private static AutoCADPoint ReadPoint(Dictionary<string, object> parameters, string key)
        {
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint { X = ToolParameterReader.GetDouble(point, "x"), Y = ToolParameterReader.GetDouble(point, "y") };
        }
    }
}
