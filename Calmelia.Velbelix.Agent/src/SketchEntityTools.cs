/*
 * Defines the agent's sketch tools. Each is a sealed SolidWorksTool with a fixed tool name, a
 * description for the caller and a parameter schema built from ToolSchema and SketchToolSchemas
 * helpers. A call passes from Execute's raw parameter dictionary into the matching
 * SketchToolParameterReader method, which produces the typed request. That request goes to the
 * same-named ISolidWorksController method on the controller held by the base class, and the result
 * is wrapped in AgentResult.Continue. No tool keeps state beyond the controller given to its
 * constructor, and no Execute catches anything, so reader or controller exceptions pass straight
 * to the caller.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Draws a centerline from two points; unlike sketch_line, its schema offers no construction
    /// option.
    /// </summary>
    internal sealed class SketchCenterlineTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_centerline"; } }
        public override string Description { get { return "Draw a centerline in the active SolidWorks sketch. Coordinates are sketch-space millimeters; keep z=0 for normal 2D sketches."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // Arguments after the property dictionary name the required properties, so here
                // both start and end must be supplied; the schema object is rebuilt on every read
                // of Parameters.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "start", SketchToolSchemas.Point("Centerline start point in millimeters.") },
                    { "end", SketchToolSchemas.Point("Centerline end point in millimeters.") }
                }, "start", "end");
            }
        }

        /// <summary>
        /// Only forwards the controller to the base class, which exposes it as Controller for
        /// Execute.
        /// </summary>
        public SketchCenterlineTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Shares ReadLine with SketchLineTool; this tool passes false and sketch_line passes
            // true, matching that only sketch_line's schema advertises a construction flag.
            var result = Controller.SketchCenterline(SketchToolParameterReader.ReadLine(parameters, false));
            // Whatever the controller returns is wrapped as a continuing result; this method never
            // ends the run on its own.
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Draws a circle from a center point and radius, optionally as construction geometry.
    /// </summary>
    internal sealed class SketchCircleTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_circle"; } }
        public override string Description { get { return "Draw a circle in the active SolidWorks sketch. Coordinates are sketch-space millimeters and radius is millimeters; keep z=0 for normal 2D sketches."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // construction is left out of the required list, so a call with only center and
                // radius is valid and the description's default of false applies.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "center", SketchToolSchemas.Point("Circle center point in millimeters.") },
                    { "radius", ToolSchema.Number("Circle radius in millimeters.", 0) },
                    { "construction", ToolSchema.Boolean("Optional. True creates the circle as construction geometry. Defaults to false.") }
                }, "center", "radius");
            }
        }

        public SketchCircleTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadCircle turns the raw center, radius and optional construction entries into the
            // request passed to the controller.
            var result = Controller.SketchCircle(SketchToolParameterReader.ReadCircle(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Patterns existing named sketch segments around a center point; it creates copies of geometry
    /// rather than drawing new shapes.
    /// </summary>
    internal sealed class SketchCircularPatternTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_circular_pattern"; } }
        public override string Description { get { return "Create a circular sketch pattern from named sketch segments. Center coordinates are in millimeters and angle is in degrees."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // entities, center and count are required; angle, equalSpacing and rotateEntities
                // fall back to the defaults stated in their descriptions. For example, count 4
                // with the default 360-degree angle and even spacing gives instances 360 / 4 = 90
                // degrees apart.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "entities", SketchToolSchemas.EntityArray("Sketch segment names to pattern.") },
                    { "center", SketchToolSchemas.Point("Circular pattern center point in millimeters.") },
                    { "count", ToolSchema.Integer("Number of pattern instances.", 2) },
                    { "angle", ToolSchema.Number("Optional total pattern angle in degrees. Defaults to 360.", 0) },
                    { "equalSpacing", ToolSchema.Boolean("Optional. True spaces instances evenly around the total angle. Defaults to true.") },
                    { "rotateEntities", ToolSchema.Boolean("Optional. True rotates entities as they pattern. Defaults to true.") }
                }, "entities", "center", "count");
            }
        }

        public SketchCircularPatternTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadCircularPattern gathers the segment names, center, count and optional settings
            // into one request for the controller.
            var result = Controller.SketchCircularPattern(SketchToolParameterReader.ReadCircularPattern(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Draws an ellipse from a center, a major axis given as length plus optional angle, and a
    /// minor axis length.
    /// </summary>
    internal sealed class SketchEllipseTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_ellipse"; } }
        public override string Description { get { return "Draw an ellipse in the active SolidWorks sketch. Coordinates are sketch-space millimeters and axis lengths are millimeters; keep z=0 for normal 2D sketches."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The major axis is a nested object of its own whose only required member is
                // length, so angle can be omitted inside it.
                var axis = ToolSchema.Object(new Dictionary<string, object> {
                    { "length", ToolSchema.Number("Major axis full length in millimeters.", 0) },
                    { "angle", ToolSchema.Number("Optional major axis angle in degrees. Defaults to 0.") }
                }, "length");
                // majorAxis is an object while minorAxis is a plain number; the minor axis carries
                // no angle of its own in this schema.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "center", SketchToolSchemas.Point("Ellipse center point in millimeters.") },
                    { "majorAxis", axis },
                    { "minorAxis", ToolSchema.Number("Minor axis full length in millimeters.", 0) },
                    { "construction", ToolSchema.Boolean("Optional. True creates the ellipse as construction geometry. Defaults to false.") }
                }, "center", "majorAxis", "minorAxis");
            }
        }

        public SketchEllipseTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadEllipse must unpack the nested majorAxis object as well as the flat center and
            // minorAxis values.
            var result = Controller.SketchEllipse(SketchToolParameterReader.ReadEllipse(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Repeats named sketch segments along one direction, or two directions for a grid.
    /// </summary>
    internal sealed class SketchLinearPatternTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_linear_pattern"; } }
        public override string Description { get { return "Create a linear sketch pattern from named sketch segments. Spacing is in millimeters."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // Both directions use the same PatternDirection schema, but only direction1 is
                // required; supplying direction2 turns the pattern two-dimensional.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "entities", SketchToolSchemas.EntityArray("Sketch segment names to pattern.") },
                    { "direction1", SketchToolSchemas.PatternDirection("Required first pattern direction.") },
                    { "direction2", SketchToolSchemas.PatternDirection("Optional second pattern direction for a 2D pattern.") }
                }, "entities", "direction1");
            }
        }

        public SketchLinearPatternTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadLinearPattern builds the request, and when direction2 is absent the request
            // describes a one-direction pattern.
            var result = Controller.SketchLinearPattern(SketchToolParameterReader.ReadLinearPattern(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Draws a straight line between two points, optionally as construction geometry.
    /// </summary>
    internal sealed class SketchLineTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_line"; } }
        public override string Description { get { return "Draw a straight line in the active SolidWorks sketch. Coordinates are sketch-space millimeters; keep z=0 for normal 2D sketches."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "start", SketchToolSchemas.Point("Line start point in millimeters.") },
                    { "end", SketchToolSchemas.Point("Line end point in millimeters.") },
                    { "construction", ToolSchema.Boolean("Optional. True creates the line as construction geometry. Defaults to false.") }
                }, "start", "end");
            }
        }

        public SketchLineTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // The true flag selects line handling in the shared ReadLine, as opposed to the false
            // used for centerlines.
            var result = Controller.SketchLine(SketchToolParameterReader.ReadLine(parameters, true));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Mirrors named sketch entities about another named line or centerline in the active sketch.
    /// </summary>
    internal sealed class SketchMirrorTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_mirror"; } }
        public override string Description { get { return "Mirror named sketch entities about a named sketch line or centerline in the active sketch."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // copy is optional and, per its description, has no effect on the result because
                // the sketch mirror keeps the originals anyway.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "entities", SketchToolSchemas.EntityArray("Sketch segment names to mirror.") },
                    { "mirrorLine", ToolSchema.String("Sketch line or centerline name to mirror about.") },
                    { "copy", ToolSchema.Boolean("Optional compatibility flag. SolidWorks sketch mirror keeps the original entities. Defaults to true.") }
                }, "entities", "mirrorLine");
            }
        }

        public SketchMirrorTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadMirror collects the entity names and the mirror line name, which must refer to
            // segments already in the sketch.
            var result = Controller.SketchMirror(SketchToolParameterReader.ReadMirror(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Creates offset curves from named sketch segments at a given distance.
    /// </summary>
    internal sealed class SketchOffsetTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_offset"; } }
        public override string Description { get { return "Create offset curves from named sketch segments in the active sketch. Distance is in millimeters."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // Entries are added one at a time; Dictionary.Add throws on a repeated key, so
                // each schema property name must stay unique or reading Parameters fails.
                var parameters = new Dictionary<string, object>();
                parameters.Add("entities", SketchToolSchemas.EntityArray("Sketch segment names to offset."));
                parameters.Add("distance", ToolSchema.Number("Offset distance in millimeters.", 0));
                // The allowed values are listed after the description, and the description names
                // the first value as the default.
                parameters.Add("side", ToolSchema.StringEnum("Optional offset side. Defaults to both.", "both", "left", "right"));
                // corner is described as a request, so the listed treatments are passed on without
                // any guarantee shown here of how they are applied.
                parameters.Add("corner", ToolSchema.StringEnum("Optional corner treatment request. Defaults to natural.", "natural", "sharp", "round"));
                parameters.Add("cap", ToolSchema.Boolean("Optional. True caps open offsets. Defaults to true."));
                return ToolSchema.Object(parameters, "entities", "distance");
            }
        }

        public SketchOffsetTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadOffset supplies entities and distance plus whichever of side, corner and cap
            // were given.
            var result = Controller.SketchOffset(SketchToolParameterReader.ReadOffset(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Draws a regular polygon from a center, side count and reference-circle radius.
    /// </summary>
    internal sealed class SketchPolygonTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_polygon"; } }
        public override string Description { get { return "Draw a regular polygon in the active SolidWorks sketch. Coordinates are sketch-space millimeters and radius is millimeters; keep z=0 for normal 2D sketches."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // sides is limited to 3 through 100; rotation, inscribed and construction are
                // optional and not in the required list.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "center", SketchToolSchemas.Point("Polygon center point in millimeters.") },
                    { "sides", ToolSchema.Integer("Number of polygon sides.", 3, 100) },
                    { "radius", ToolSchema.Number("Polygon reference circle radius in millimeters.", 0) },
                    { "rotation", ToolSchema.Number("Optional rotation angle in degrees. Defaults to 0.") },
                    { "inscribed", ToolSchema.Boolean("Optional. True uses an inscribed polygon mode. Defaults to false.") },
                    { "construction", ToolSchema.Boolean("Optional. True creates the polygon as construction geometry. Defaults to false.") }
                }, "center", "sides", "radius");
            }
        }

        public SketchPolygonTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadPolygon passes center, sides and radius on with the optional rotation, inscribed
            // mode and construction flag.
            var result = Controller.SketchPolygon(SketchToolParameterReader.ReadPolygon(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Draws a rectangle whose two points change meaning with the centered flag.
    /// </summary>
    internal sealed class SketchRectangleTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_rectangle"; } }
        public override string Description { get { return "Draw a rectangle in the active SolidWorks sketch using sketch-space millimeters. For centered=true, corner1 is the center and corner2.x/corner2.y are width and height; keep z=0 for normal 2D sketches."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // Per the description, with centered false the points are opposite corners; with
                // centered true, corner1 (10, 5, 0) and corner2 (40, 20, 0) mean a rectangle
                // centered at (10, 5) that is 40 wide and 20 high.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "corner1", SketchToolSchemas.Point("First corner, or center point when centered is true, in millimeters.") },
                    { "corner2", SketchToolSchemas.Point("Opposite corner, or width/height when centered is true, in millimeters.") },
                    { "centered", ToolSchema.Boolean("Optional. True creates a center rectangle. Defaults to false.") },
                    { "construction", ToolSchema.Boolean("Optional. True creates the rectangle as construction geometry. Defaults to false.") }
                }, "corner1", "corner2");
            }
        }

        public SketchRectangleTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadRectangle carries centered through so the controller can tell which reading of
            // corner2 applies.
            var result = Controller.SketchRectangle(SketchToolParameterReader.ReadRectangle(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Draws a spline through a list of points, optionally closed or as construction geometry.
    /// </summary>
    internal sealed class SketchSplineTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_spline"; } }
        public override string Description { get { return "Draw a spline through two or more points in the active SolidWorks sketch. Coordinates are sketch-space millimeters; keep z=0 for normal 2D sketches."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // Only points is required; each item uses the shared point schema, and the
                // two-point minimum is stated in the descriptions.
                return ToolSchema.Object(new Dictionary<string, object> {
                    { "points", ToolSchema.Array("Two or more spline points in millimeters.", SketchToolSchemas.Point("Spline point.")) },
                    { "closed", ToolSchema.Boolean("Optional. True appends the first point to close the spline. Defaults to false.") },
                    { "construction", ToolSchema.Boolean("Optional. True creates the spline as construction geometry. Defaults to false.") }
                }, "points");
            }
        }

        public SketchSplineTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadSpline receives the closed flag, and per its description closing repeats the
            // first point at the end.
            var result = Controller.SketchSpline(SketchToolParameterReader.ReadSpline(parameters));
            return AgentResult.Continue(result);
        }
    }

    /// <summary>
    /// Inserts sketch text, either freely placed or laid along a named path entity, with optional
    /// formatting overrides.
    /// </summary>
    internal sealed class SketchTextTool : SolidWorksTool
    {
        public override string Name { get { return "sketch_text"; } }
        public override string Description { get { return "Insert sketch text in the active SolidWorks sketch. Coordinates are sketch-space millimeters, text height is millimeters, and widthFactor/characterSpacing are percentages."; } }
        public override Dictionary<string, object> Parameters
        {
            get
            {
                // The schema is built with individual Add calls, so a duplicated property name
                // throws when Parameters is read.
                var parameters = new Dictionary<string, object>();
                parameters.Add("text", ToolSchema.String("Text to insert. SolidWorks property links such as $PRP:\"PartNo\" are allowed."));
                parameters.Add("position", SketchToolSchemas.Point("Optional text insertion point in millimeters. Defaults to the sketch origin."));
                // Per the description, the path entity is selected with Mark=1 before the text
                // goes in, so alignment and flipDirection only matter when pathEntity is given.
                parameters.Add("pathEntity", ToolSchema.String("Optional named curve, edge, or sketch segment to place text along. The entity is selected with Mark=1 before insertion."));
                // auto is the default path selector; the other values name the kind of entity to
                // look for.
                parameters.Add("pathEntityType", ToolSchema.StringEnum("Optional path entity selector. Defaults to auto.", "auto", "sketch_segment", "external_sketch_segment", "edge", "curve"));
                parameters.Add("alignment", ToolSchema.StringEnum("Optional text alignment. Defaults to left; applies to path text when pathEntity is selected.", "left", "center", "right", "fully_justified"));
                parameters.Add("flipDirection", ToolSchema.Boolean("Optional. True flips text vertically about the selected path entity. Defaults to false."));
                parameters.Add("horizontalMirror", ToolSchema.Boolean("Optional. True mirrors text horizontally. Defaults to false."));
                // The integer bounds 6 and 1667 match the range the description states, so
                // out-of-range widths are excluded by the schema itself.
                parameters.Add("widthFactor", ToolSchema.Integer("Optional character width percentage. SolidWorks accepts 6 through 1667. Defaults to 100.", 6, 1667));
                parameters.Add("characterSpacing", ToolSchema.Integer("Optional spacing percentage between characters. SolidWorks accepts 1 through 10000, and ignores it for fully justified text. Defaults to 100.", 1, 10000));
                // Leaving height out keeps the document's text format, so an omitted value differs
                // from any explicit height.
                parameters.Add("height", ToolSchema.Number("Optional character height in millimeters. Omit to keep the document text format.", 0));
                parameters.Add("fontName", ToolSchema.String("Optional font face name, for example Arial or OLF SimpleSansOC Regular."));
                parameters.Add("bold", ToolSchema.Boolean("Optional. Set explicit bold formatting."));
                parameters.Add("italic", ToolSchema.Boolean("Optional. Set explicit italic formatting."));
                parameters.Add("underline", ToolSchema.Boolean("Optional. Set explicit underline formatting."));
                // rotation is described for unpathed text only; for path text the path's direction
                // governs the placement instead.
                parameters.Add("rotation", ToolSchema.Number("Optional text angle in degrees for unpathed text. Stored through ITextFormat.Escapement."));
                // text is the only required property; every other setting is optional, and
                // position defaults to the sketch origin per its description.
                return ToolSchema.Object(parameters, "text");
            }
        }

        public SketchTextTool(ISolidWorksController controller) : base(controller) { }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // ReadText gathers the text, placement and formatting options into a single request
            // for the controller.
            var result = Controller.SketchText(SketchToolParameterReader.ReadText(parameters));
            return AgentResult.Continue(result);
        }
    }
}
