/*
 * Exposes an "add_mtext" action that reads an insertion point, text, height and optional layout
 * values, then asks the controller to place multiline text. The point, text and height are
 * required. When omitted, width and rotation default to 0, attachment to top_left and layer to an
 * empty name. The controller's message is returned as a continuing result.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AddMTextTool : AutoCADTool
    {
        public override string Name => "add_mtext";
        public override string Description => "Add multiline AutoCAD DWG MText at an insertion point. Use this for notes, room descriptions, title text blocks, and wrapped annotations.";

        /// <summary>
        /// The schema asks for \P paragraph markers rather than raw line breaks. Execute passes the
        /// text string unchanged, so any markers go to the controller as written.
        /// </summary>
        public override Dictionary<string, object> Parameters => ToolSchema.Object(
            new Dictionary<string, object>
            {
                { "insertionPoint", AutoCADToolSchema.Point("MText insertion point.") },
                { "text", ToolSchema.String("Multiline text content. Use AutoCAD MText paragraph markers like \\P when explicit line breaks are needed.") },
                { "height", ToolSchema.Number("Nominal text height in drawing units.", 0) },
                { "width", ToolSchema.Number("Optional word-wrap width in drawing units. Use 0 or omit to disable word wrap.") },
                { "rotationDegrees", ToolSchema.Number("Optional MText rotation angle in degrees. Defaults to 0.") },
                {
                    "attachment",
                    ToolSchema.String(
                        "Optional attachment point: top_left, top_center, top_right, middle_left, middle_center, middle_right, bottom_left, bottom_center, or bottom_right. Defaults to top_left.")
                },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            "insertionPoint",
            "text",
            "height");

        public AddMTextTool(IAutoCADController controller) : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The attachment string is passed verbatim. This class does not check it against the
            // nine values listed in the schema. A width of 0, which is also the default, is the
            // value the schema describes as turning off word wrap.
            return AgentResult.Continue(Controller.AddMText(
                ReadPoint(parameters, "insertionPoint"),
                ToolParameterReader.GetString(parameters, "text"),
                ToolParameterReader.GetDouble(parameters, "height"),
                ToolParameterReader.GetDouble(parameters, "width", 0),
                ToolParameterReader.GetDouble(parameters, "rotationDegrees", 0),
                ToolParameterReader.GetString(parameters, "attachment", "top_left"),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty)));
        }

        /// <summary>
        /// Same reading as in the other point-based tools: only x and y are taken, and any z member
        /// is ignored.
        /// </summary>
        private static AutoCADPoint ReadPoint(Dictionary<string, object> parameters, string key)
        {
            var point = ToolParameterReader.GetRequiredObject(parameters, key);
            return new AutoCADPoint { X = ToolParameterReader.GetDouble(point, "x"), Y = ToolParameterReader.GetDouble(point, "y") };
        }
    }
}
