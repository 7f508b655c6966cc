/*
 * Two SolidWorks tools for the active sketch. "add_sketch_constraint" applies a geometric relation
 * between named entities, and "add_sketch_dimension" sets a dimension on one named entity. Each
 * declares its schema and hands all parsing to SketchToolParameterReader. The parsed request goes
 * to the controller, and its message is returned as a continuing result. Neither class checks
 * entity names or counts itself.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class AddSketchConstraintTool : SolidWorksTool
    {
        public override string Name => "add_sketch_constraint";
        public override string Description => "Add a geometric constraint to named sketch entities in the active SolidWorks sketch.";

        /// <summary>
        /// Only type and entity1 are required, so single-entity relations such as horizontal or fix
        /// need just one name. The schema description names symmetric as a constraint that uses
        /// entity3.
        /// </summary>
        public override Dictionary<string, object> Parameters => ToolSchema.Object(
            new Dictionary<string, object>
            {
                { "type", ToolSchema.StringEnum("Constraint type.", new[]
                    {
                        "coincident",
                        "parallel",
                        "perpendicular",
                        "tangent",
                        "concentric",
                        "horizontal",
                        "vertical",
                        "equal",
                        "symmetric",
                        "colinear",
                        "midpoint",
                        "fix"
                    })
                },
                { "entity1", ToolSchema.String("First sketch entity name.") },
                { "entity2", ToolSchema.String("Optional second sketch entity name.") },
                { "entity3", ToolSchema.String("Optional third sketch entity name, used by constraints such as symmetric.") }
            },
            "type",
            "entity1");

        public AddSketchConstraintTool(ISolidWorksController controller) : base(controller)
        {
        }

        /// <summary>
        /// ReadConstraint builds the request before the controller is called, so a parsing failure
        /// stops the action before the sketch is touched.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.AddSketchConstraint(SketchToolParameterReader.ReadConstraint(parameters)));
        }
    }

    internal sealed class AddSketchDimensionTool : SolidWorksTool
    {
        public override string Name => "add_sketch_dimension";
        public override string Description => "Add a linear, angular, radial, or diameter dimension to a named sketch entity. Linear values are millimeters; angular values are degrees.";

        /// <summary>
        /// Units depend on the type: millimeters for linear, radial and diameter, degrees for
        /// angular. Position is optional, and its description gives the sketch origin as the
        /// default.
        /// </summary>
        public override Dictionary<string, object> Parameters => ToolSchema.Object(
            new Dictionary<string, object>
            {
                { "type", ToolSchema.StringEnum("Dimension type.", new[]
                    {
                        "linear",
                        "angular",
                        "radial",
                        "diameter"
                    })
                },
                { "entity", ToolSchema.String("Sketch entity name to dimension.") },
                { "value", ToolSchema.Number("Dimension value in millimeters, or degrees for angular dimensions.") },
                { "position", SketchToolSchemas.Point("Optional dimension text position in millimeters. Defaults to the sketch origin.") }
            },
            "type",
            "entity",
            "value");

        public AddSketchDimensionTool(ISolidWorksController controller) : base(controller)
        {
        }

        /// <summary>
        /// ReadDimension builds the request, and the controller's message is passed through
        /// unchanged.
        /// </summary>
        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            return AgentResult.Continue(Controller.AddSketchDimension(SketchToolParameterReader.ReadDimension(parameters)));
        }
    }
}
