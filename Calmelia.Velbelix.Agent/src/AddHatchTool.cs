/*
 * Exposes an "add_hatch" action that validates an ordered list of boundary vertices and passes
 * them, with pattern settings, to the controller's hatch creation. Execute reads the points first,
 * so a short or malformed boundary raises an ArgumentException before any controller call. An
 * absent pattern name, type, scale, angle or layer falls back to SOLID, predefined, 1, 0 and an
 * empty layer name. The controller's message becomes a continuing result.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AddHatchTool : AutoCADTool
    {
        public override string Name => "add_hatch";
        public override string Description => "Add a 2D AutoCAD hatch fill from an ordered closed boundary point loop using a predefined, custom, or user hatch pattern.";

        /// <summary>
        /// Only boundaryPoints is required. The defaults described in the schema text are the same
        /// values Execute passes when a key is absent.
        /// </summary>
        public override Dictionary<string, object> Parameters => ToolSchema.Object(
            new Dictionary<string, object>
            {
                {
                    "boundaryPoints",
                    ToolSchema.Array(
                        "Ordered boundary vertices in drawing units. Provide at least three points; the tool closes the loop automatically.",
                        AutoCADToolSchema.Point("Hatch boundary vertex."))
                },
                { "patternName", ToolSchema.String("Hatch pattern name. Defaults to SOLID. Common values include SOLID and ANSI31.") },
                {
                    "patternType",
                    ToolSchema.StringEnum(
                        "Hatch pattern type. Defaults to predefined.",
                        new[]
                        {
                            "predefined",
                            "custom",
                            "user"
                        })
                },
                { "patternScale", ToolSchema.Number("Hatch pattern scale. Defaults to 1.", 0) },
                { "angleDegrees", ToolSchema.Number("Hatch pattern angle in degrees. Defaults to 0.") },
                { "layerName", ToolSchema.String("Optional target AutoCAD layer name. Omit to use the current layer.") }
            },
            "boundaryPoints");

        public AddHatchTool(IAutoCADController controller) : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            var points = ReadPoints(parameters);
            return AgentResult.Continue(Controller.AddHatch(
                points,
                ToolParameterReader.GetString(parameters, "patternName", "SOLID"),
                ToolParameterReader.GetString(parameters, "patternType", "predefined"),
                ToolParameterReader.GetDouble(parameters, "patternScale", 1),
                ToolParameterReader.GetDouble(parameters, "angleDegrees", 0),
                ToolParameterReader.GetString(parameters, "layerName", string.Empty)));
        }

        /// <summary>
        /// Converts the boundaryPoints array into 2D points, keeping the caller's order and count.
        /// No closing vertex is appended here.
        /// </summary>
        private static List<AutoCADPoint> ReadPoints(Dictionary<string, object> parameters)
        {
            var pointValues = ToolParameterReader.GetRequiredArray(parameters, "boundaryPoints");
            // Three vertices is the smallest count accepted. A two-point array fails here with the
            // message below before any element is inspected.
            if (pointValues.Length < 3)
            {
                throw new ArgumentException("parameters.boundaryPoints must contain at least three points.");
            }

            var points = new List<AutoCADPoint>();
            for (var index = 0; index < pointValues.Length; index++)
            {
                // Each element must be a string-keyed dictionary. Anything else, such as a bare
                // number or a nested array, is reported with its zero-based index, e.g.
                // "parameters.boundaryPoints[2] must be an object."
                var item = pointValues[index] as Dictionary<string, object>;
                if (item == null)
                {
                    throw new ArgumentException("parameters.boundaryPoints[" + index + "] must be an object.");
                }

                points.Add(new AutoCADPoint
                {
                    X = ToolParameterReader.GetDouble(item, "x"),
                    Y = ToolParameterReader.GetDouble(item, "y")
                });
            }

            return points;
        }
    }
}
