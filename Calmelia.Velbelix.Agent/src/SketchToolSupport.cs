/*
 * Converts loosely typed tool-call parameter dictionaries into typed sketch parameter objects, and
 * builds the schema fragments that describe those same parameters. Each public Read method pulls
 * fields through ToolParameterReader, hands nested points to ReadPointFromObject and word-valued
 * options to a private Parse method, and fills one parameter object in a single initializer. The
 * Parse methods throw ArgumentException on unknown words, so a bad value aborts the whole read and
 * no partly filled object is returned. The schema helpers describe points, pattern directions and
 * entity-name arrays using the same keys the readers look up.
 */
using System;
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Holds no state; every method is static and works only on the dictionary passed in.
    /// </summary>
    internal static class SketchToolParameterReader
    {
        /// <summary>
        /// Reads the nested object through GetRequiredObject, unlike ReadOptionalPoint, which
        /// tolerates its absence.
        /// </summary>
        public static SolidWorksSketchPoint ReadPoint(Dictionary<string, object> data, string key)
        {
            return ReadPointFromObject(ToolParameterReader.GetRequiredObject(data, key), key);
        }

        /// <summary>
        /// Any null result from GetObject yields defaultValue itself rather than a copy, which is
        /// why callers pass a newly constructed point on each call.
        /// </summary>
        public static SolidWorksSketchPoint ReadOptionalPoint(
            Dictionary<string, object> data,
            string key,
            SolidWorksSketchPoint defaultValue)
        {
            var point = ToolParameterReader.GetObject(data, key);
            return point == null ? defaultValue : ReadPointFromObject(point, key);
        }

        /// <summary>
        /// The length check runs before any element is inspected, so a one-element array with
        /// minimumCount 2 fails on count even if that element is malformed. Each element must be a
        /// dictionary, and the error names the index, e.g. parameters.points[1] must be an object.
        /// </summary>
        public static List<SolidWorksSketchPoint> ReadPointList(
            Dictionary<string, object> data,
            string key,
            int minimumCount)
        {
            var raw = ToolParameterReader.GetRequiredArray(data, key);
            if (raw.Length < minimumCount)
            {
                throw new ArgumentException(
                    "parameters." + key + " must contain at least " + minimumCount + " points.");
            }

            var points = new List<SolidWorksSketchPoint>();
            for (var i = 0; i < raw.Length; i++)
            {
                // The as-cast yields null for numbers, strings, nested arrays and null elements
                // alike, so all of them take the same error path.
                var pointObject = raw[i] as Dictionary<string, object>;
                if (pointObject == null)
                {
                    throw new ArgumentException(
                        "parameters." + key + "[" + i + "] must be an object.");
                }

                points.Add(ReadPointFromObject(pointObject, key + "[" + i + "]"));
            }
            return points;
        }

        /// <summary>
        /// Construction is forced false when allowConstruction is false, and the &amp;&amp;
        /// short-circuit means the construction key is then not read at all, so whatever value it
        /// holds is ignored.
        /// </summary>
        public static SolidWorksSketchLineParameters ReadLine(
            Dictionary<string, object> parameters,
            bool allowConstruction)
        {
            return new SolidWorksSketchLineParameters
            {
                Start = ReadPoint(parameters, "start"),
                End = ReadPoint(parameters, "end"),
                Construction = allowConstruction && ToolParameterReader.GetBoolean(
                    parameters,
                    "construction")
            };
        }

        /// <summary>
        /// Radius goes through the two-argument GetDouble with no fallback, unlike the optional
        /// numbers elsewhere in this class that pass a default.
        /// </summary>
        public static SolidWorksSketchCircleParameters ReadCircle(Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchCircleParameters
            {
                Center = ReadPoint(parameters, "center"),
                RadiusMillimeters = ToolParameterReader.GetDouble(parameters, "radius"),
                Construction = ToolParameterReader.GetBoolean(parameters, "construction")
            };
        }

        /// <summary>
        /// When direction is omitted, the string counterclockwise passed as GetString's default
        /// goes through ParseArcDirection and yields Counterclockwise. Center, start and end are
        /// all read as points.
        /// </summary>
        public static SolidWorksSketchArcParameters ReadArc(Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchArcParameters
            {
                Center = ReadPoint(parameters, "center"),
                Start = ReadPoint(parameters, "start"),
                End = ReadPoint(parameters, "end"),
                Direction = ParseArcDirection(
                    ToolParameterReader.GetString(
                        parameters,
                        "direction",
                        "counterclockwise")),
                Construction = ToolParameterReader.GetBoolean(parameters, "construction")
            };
        }

        /// <summary>
        /// The centered flag is copied through unchanged; this reader does not reorder or adjust
        /// the two corners.
        /// </summary>
        public static SolidWorksSketchRectangleParameters ReadRectangle(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchRectangleParameters
            {
                Corner1 = ReadPoint(parameters, "corner1"),
                Corner2 = ReadPoint(parameters, "corner2"),
                Centered = ToolParameterReader.GetBoolean(parameters, "centered"),
                Construction = ToolParameterReader.GetBoolean(parameters, "construction")
            };
        }

        /// <summary>
        /// Rotation defaults to 0 degrees, while sides and radius have no default. Neither gets a
        /// range check here, so a sides value of 2 or a negative radius reaches the consumer as
        /// given.
        /// </summary>
        public static SolidWorksSketchPolygonParameters ReadPolygon(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchPolygonParameters
            {
                Center = ReadPoint(parameters, "center"),
                Sides = ToolParameterReader.GetInteger(parameters, "sides"),
                RadiusMillimeters = ToolParameterReader.GetDouble(parameters, "radius"),
                RotationDegrees = ToolParameterReader.GetDouble(parameters, "rotation", 0),
                Inscribed = ToolParameterReader.GetBoolean(parameters, "inscribed"),
                Construction = ToolParameterReader.GetBoolean(parameters, "construction")
            };
        }

        /// <summary>
        /// At least two points are required. They are appended to spline.Points, not assigned as a
        /// list.
        /// </summary>
        public static SolidWorksSketchSplineParameters ReadSpline(
            Dictionary<string, object> parameters)
        {
            var spline = new SolidWorksSketchSplineParameters
            {
                Closed = ToolParameterReader.GetBoolean(parameters, "closed"),
                Construction = ToolParameterReader.GetBoolean(parameters, "construction")
            };
            var points = ReadPointList(parameters, "points", 2);
            for (var i = 0; i < points.Count; i++)
            {
                spline.Points.Add(points[i]);
            }
            return spline;
        }

        /// <summary>
        /// Works like ReadSpline, plus a sketch name that defaults to null. Points has a private
        /// setter, so the points read here are appended to the list created in the constructor.
        /// </summary>
        public static SolidWorks3DSplinePathParameters Read3DSplinePath(
            Dictionary<string, object> parameters)
        {
            var spline = new SolidWorks3DSplinePathParameters
            {
                Closed = ToolParameterReader.GetBoolean(parameters, "closed"),
                Construction = ToolParameterReader.GetBoolean(parameters, "construction"),
                SketchName = ToolParameterReader.GetString(parameters, "sketchName", null)
            };
            var points = ReadPointList(parameters, "points", 2);
            for (var i = 0; i < points.Count; i++)
            {
                spline.Points.Add(points[i]);
            }
            return spline;
        }

        /// <summary>
        /// The major axis is a nested object holding length and an angle that defaults to 0, while
        /// minorAxis is a plain number at the top level, e.g. { majorAxis: { length: 40, angle: 30
        /// }, minorAxis: 20 }. Because majorAxis is looked up before the initializer runs, its
        /// error surfaces before any problem with center.
        /// </summary>
        public static SolidWorksSketchEllipseParameters ReadEllipse(
            Dictionary<string, object> parameters)
        {
            var majorAxis = ToolParameterReader.GetRequiredObject(parameters, "majorAxis");
            return new SolidWorksSketchEllipseParameters
            {
                Center = ReadPoint(parameters, "center"),
                MajorAxisLengthMillimeters = ToolParameterReader.GetDouble(majorAxis, "length"),
                MajorAxisAngleDegrees = ToolParameterReader.GetDouble(majorAxis, "angle", 0),
                MinorAxisLengthMillimeters = ToolParameterReader.GetDouble(parameters, "minorAxis"),
                Construction = ToolParameterReader.GetBoolean(parameters, "construction")
            };
        }

        /// <summary>
        /// Each optional style setting is paired with a Has flag from HasParameter, so the consumer
        /// can tell an omitted setting from an explicit false or 0. Omitting height gives HasHeight
        /// false with HeightMillimeters 0, while height 0 gives HasHeight true with the same value.
        /// Width factor and character spacing default to 100 percent and have no Has flag, path
        /// entity type defaults to auto, alignment defaults to left, and position falls back to a
        /// newly constructed point.
        /// </summary>
        public static SolidWorksSketchTextParameters ReadText(Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchTextParameters
            {
                Text = ToolParameterReader.GetString(parameters, "text"),
                Position = ReadOptionalPoint(parameters, "position", new SolidWorksSketchPoint()),
                PathEntity = ToolParameterReader.GetString(parameters, "pathEntity", null),
                PathEntityType = ParseTextPathEntityType(
                    ToolParameterReader.GetString(parameters, "pathEntityType", "auto")),
                Alignment = ParseTextAlignment(
                    ToolParameterReader.GetString(parameters, "alignment", "left")),
                FlipDirection = ToolParameterReader.GetBoolean(parameters, "flipDirection"),
                HorizontalMirror = ToolParameterReader.GetBoolean(parameters, "horizontalMirror"),
                WidthFactorPercent = ToolParameterReader.GetInteger(
                    parameters,
                    "widthFactor",
                    100),
                CharacterSpacingPercent = ToolParameterReader.GetInteger(
                    parameters,
                    "characterSpacing",
                    100),
                HasHeight = HasParameter(parameters, "height"),
                HeightMillimeters = ToolParameterReader.GetDouble(parameters, "height", 0),
                FontName = ToolParameterReader.GetString(parameters, "fontName", null),
                HasBold = HasParameter(parameters, "bold"),
                Bold = ToolParameterReader.GetBoolean(parameters, "bold"),
                HasItalic = HasParameter(parameters, "italic"),
                Italic = ToolParameterReader.GetBoolean(parameters, "italic"),
                HasUnderline = HasParameter(parameters, "underline"),
                Underline = ToolParameterReader.GetBoolean(parameters, "underline"),
                HasRotation = HasParameter(parameters, "rotation"),
                RotationDegrees = ToolParameterReader.GetDouble(parameters, "rotation", 0)
            };
        }

        /// <summary>
        /// Type and entity1 use the two-argument GetString. Entity2 and entity3 default to null, so
        /// constraints that need only one entity can leave them out.
        /// </summary>
        public static SolidWorksSketchConstraintParameters ReadConstraint(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchConstraintParameters
            {
                Type = ParseConstraintType(ToolParameterReader.GetString(parameters, "type")),
                Entity1 = ToolParameterReader.GetString(parameters, "entity1"),
                Entity2 = ToolParameterReader.GetString(parameters, "entity2", null),
                Entity3 = ToolParameterReader.GetString(parameters, "entity3", null)
            };
        }

        /// <summary>
        /// Value is read with no default; position falls back to a newly constructed point when
        /// GetObject finds nothing.
        /// </summary>
        public static SolidWorksSketchDimensionParameters ReadDimension(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchDimensionParameters
            {
                Type = ParseDimensionType(ToolParameterReader.GetString(parameters, "type")),
                Entity = ToolParameterReader.GetString(parameters, "entity"),
                Value = ToolParameterReader.GetDouble(parameters, "value"),
                Position = ReadOptionalPoint(parameters, "position", new SolidWorksSketchPoint())
            };
        }

        /// <summary>
        /// Direction1 is always read. Direction2 is read only when GetObject returns a non-null
        /// object for it and otherwise stays null, which allows a one-direction pattern.
        /// </summary>
        public static SolidWorksSketchLinearPatternParameters ReadLinearPattern(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchLinearPatternParameters
            {
                Entities = ToolParameterReader.GetRequiredStringArray(parameters, "entities"),
                Direction1 = ReadPatternDirection(parameters, "direction1"),
                Direction2 = ToolParameterReader.GetObject(parameters, "direction2") == null
                    ? null
                    : ReadPatternDirection(parameters, "direction2")
            };
        }

        /// <summary>
        /// Defaults are a 360-degree angle with equalSpacing and rotateEntities true; count and
        /// center have no default.
        /// </summary>
        public static SolidWorksSketchCircularPatternParameters ReadCircularPattern(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchCircularPatternParameters
            {
                Entities = ToolParameterReader.GetRequiredStringArray(parameters, "entities"),
                Center = ReadPoint(parameters, "center"),
                Count = ToolParameterReader.GetInteger(parameters, "count"),
                AngleDegrees = ToolParameterReader.GetDouble(parameters, "angle", 360),
                EqualSpacing = ToolParameterReader.GetBoolean(parameters, "equalSpacing", true),
                RotateEntities = ToolParameterReader.GetBoolean(parameters, "rotateEntities", true)
            };
        }

        /// <summary>
        /// Copy defaults to true, and mirrorLine is a required segment name read with no default.
        /// </summary>
        public static SolidWorksSketchMirrorParameters ReadMirror(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchMirrorParameters
            {
                Entities = ToolParameterReader.GetRequiredStringArray(parameters, "entities"),
                MirrorLine = ToolParameterReader.GetString(parameters, "mirrorLine"),
                Copy = ToolParameterReader.GetBoolean(parameters, "copy", true)
            };
        }

        /// <summary>
        /// Defaults are side both, corner natural and cap true; distance has no default.
        /// </summary>
        public static SolidWorksSketchOffsetParameters ReadOffset(
            Dictionary<string, object> parameters)
        {
            return new SolidWorksSketchOffsetParameters
            {
                Entities = ToolParameterReader.GetRequiredStringArray(parameters, "entities"),
                DistanceMillimeters = ToolParameterReader.GetDouble(parameters, "distance"),
                Side = ParseOffsetSide(ToolParameterReader.GetString(parameters, "side", "both")),
                Corner = ParseOffsetCorner(
                    ToolParameterReader.GetString(parameters, "corner", "natural")),
                Cap = ToolParameterReader.GetBoolean(parameters, "cap", true)
            };
        }

        /// <summary>
        /// Z defaults to 0 so 2D callers may omit it, while x and y have no default.
        /// </summary>
        private static SolidWorksSketchPoint ReadPointFromObject(
            Dictionary<string, object> data,
            string key)
        {
            return new SolidWorksSketchPoint
            {
                X = ToolParameterReader.GetDouble(data, "x"),
                Y = ToolParameterReader.GetDouble(data, "y"),
                Z = ToolParameterReader.GetDouble(data, "z", 0)
            };
        }

        /// <summary>
        /// A key that is present with a null value counts as absent, as does a null dictionary.
        /// ReadText relies on this to set its Has flags.
        /// </summary>
        private static bool HasParameter(Dictionary<string, object> parameters, string key)
        {
            return parameters != null && parameters.ContainsKey(key) && parameters[key] != null;
        }

        /// <summary>
        /// Uses the same four keys as the PatternDirection schema: x and y form the direction
        /// vector, and count and spacing are read with no default.
        /// </summary>
        private static SolidWorksSketchPatternDirection ReadPatternDirection(
            Dictionary<string, object> parameters,
            string key)
        {
            var data = ToolParameterReader.GetRequiredObject(parameters, key);
            return new SolidWorksSketchPatternDirection
            {
                X = ToolParameterReader.GetDouble(data, "x"),
                Y = ToolParameterReader.GetDouble(data, "y"),
                Count = ToolParameterReader.GetInteger(data, "count"),
                SpacingMillimeters = ToolParameterReader.GetDouble(data, "spacing")
            };
        }

        /// <summary>
        /// All Parse methods in this class share this normalisation: null becomes empty, then the
        /// value is trimmed and lower-cased, so " CW " yields Clockwise. An empty or unknown word
        /// falls to default and throws.
        /// </summary>
        private static SolidWorksSketchArcDirection ParseArcDirection(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "clockwise":
                case "cw":
                    return SolidWorksSketchArcDirection.Clockwise;
                case "counterclockwise":
                case "counter_clockwise":
                case "ccw":
                    return SolidWorksSketchArcDirection.Counterclockwise;
                default:
                    throw new ArgumentException(
                        "direction must be clockwise or counterclockwise.");
            }
        }

        /// <summary>
        /// Several spellings map to one value; for example segment and sketchsegment both give
        /// SketchSegment. The error message lists only the underscore forms.
        /// </summary>
        private static SolidWorksSketchTextPathEntityType ParseTextPathEntityType(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "auto":
                    return SolidWorksSketchTextPathEntityType.Auto;
                case "sketch_segment":
                case "sketchsegment":
                case "segment":
                    return SolidWorksSketchTextPathEntityType.SketchSegment;
                case "external_sketch_segment":
                case "external":
                case "external_segment":
                case "extsketchsegment":
                    return SolidWorksSketchTextPathEntityType.ExternalSketchSegment;
                case "edge":
                    return SolidWorksSketchTextPathEntityType.Edge;
                case "curve":
                    return SolidWorksSketchTextPathEntityType.Curve;
                default:
                    throw new ArgumentException(
                        "pathEntityType must be one of: auto, sketch_segment, external_sketch_segment, edge, curve.");
            }
        }

        /// <summary>
        /// Besides the listed names, centre is accepted for Center, and full or justified for
        /// FullyJustified.
        /// </summary>
        private static SolidWorksSketchTextAlignment ParseTextAlignment(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "left":
                    return SolidWorksSketchTextAlignment.Left;
                case "center":
                case "centre":
                    return SolidWorksSketchTextAlignment.Center;
                case "right":
                    return SolidWorksSketchTextAlignment.Right;
                case "full":
                case "justified":
                case "fully_justified":
                    return SolidWorksSketchTextAlignment.FullyJustified;
                default:
                    throw new ArgumentException(
                        "alignment must be one of: left, center, right, fully_justified.");
            }
        }

        /// <summary>
        /// Both colinear and collinear map to Colinear, and fix or fixed map to Fix. Unlike the
        /// other parsers, the error message here does not list the accepted names.
        /// </summary>
        private static SolidWorksSketchConstraintType ParseConstraintType(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "coincident":
                    return SolidWorksSketchConstraintType.Coincident;
                case "parallel":
                    return SolidWorksSketchConstraintType.Parallel;
                case "perpendicular":
                    return SolidWorksSketchConstraintType.Perpendicular;
                case "tangent":
                    return SolidWorksSketchConstraintType.Tangent;
                case "concentric":
                    return SolidWorksSketchConstraintType.Concentric;
                case "horizontal":
                    return SolidWorksSketchConstraintType.Horizontal;
                case "vertical":
                    return SolidWorksSketchConstraintType.Vertical;
                case "equal":
                    return SolidWorksSketchConstraintType.Equal;
                case "symmetric":
                    return SolidWorksSketchConstraintType.Symmetric;
                case "colinear":
                case "collinear":
                    return SolidWorksSketchConstraintType.Colinear;
                case "midpoint":
                    return SolidWorksSketchConstraintType.Midpoint;
                case "fixed":
                case "fix":
                    return SolidWorksSketchConstraintType.Fix;
                default:
                    throw new ArgumentException("Unsupported sketch constraint type.");
            }
        }

        /// <summary>
        /// Only these four exact words are accepted, after trimming and lower-casing.
        /// </summary>
        private static SolidWorksSketchDimensionType ParseDimensionType(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "linear": return SolidWorksSketchDimensionType.Linear;
                case "angular": return SolidWorksSketchDimensionType.Angular;
                case "radial": return SolidWorksSketchDimensionType.Radial;
                case "diameter": return SolidWorksSketchDimensionType.Diameter;
                default:
                    throw new ArgumentException(
                        "type must be one of: linear, angular, radial, diameter.");
            }
        }

        /// <summary>
        /// Both is also the word ReadOffset passes as its default.
        /// </summary>
        private static SolidWorksSketchOffsetSide ParseOffsetSide(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "both": return SolidWorksSketchOffsetSide.Both;
                case "left": return SolidWorksSketchOffsetSide.Left;
                case "right": return SolidWorksSketchOffsetSide.Right;
                default:
                    throw new ArgumentException(
                        "side must be one of: both, left, right.");
            }
        }

        /// <summary>
        /// Natural is also the word ReadOffset passes as its default.
        /// </summary>
        private static SolidWorksSketchOffsetCorner ParseOffsetCorner(string value)
        {
            switch ((value ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "natural": return SolidWorksSketchOffsetCorner.Natural;
                case "sharp": return SolidWorksSketchOffsetCorner.Sharp;
                case "round": return SolidWorksSketchOffsetCorner.Round;
                default:
                    throw new ArgumentException(
                        "corner must be one of: natural, sharp, round.");
            }
        }
    }

    /// <summary>
    /// Builds schema dictionaries whose keys mirror what SketchToolParameterReader reads, so
    /// renaming a key on one side needs the matching change on the other.
    /// </summary>
    internal static class SketchToolSchemas
    {
        /// <summary>
        /// X and y are named after the property map, matching the keys ReadPointFromObject reads
        /// without a default; z is left unnamed, matching its default of 0. The caller's
        /// description is written after ToolSchema.Object returns, replacing any description key
        /// already in the dictionary.
        /// </summary>
        public static Dictionary<string, object> Point(string description)
        {
            var schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    {
                        "x",
                        ToolSchema.Number(
                            "Sketch-space X coordinate in millimeters.")
                    },
                    {
                        "y",
                        ToolSchema.Number(
                            "Sketch-space Y coordinate in millimeters.")
                    },
                    {
                        "z",
                        ToolSchema.Number(
                            "Optional sketch-space Z coordinate in millimeters. Keep 0 for normal 2D sketches; do not use Z as model height on front/right sketches.")
                    }
                },
                "x",
                "y");
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// All four keys are named after the map, matching ReadPatternDirection, which reads none
        /// of them with a default.
        /// </summary>
        public static Dictionary<string, object> PatternDirection(string description)
        {
            var schema = ToolSchema.Object(
                new Dictionary<string, object>
                {
                    { "x", ToolSchema.Number("Direction vector X component.") },
                    { "y", ToolSchema.Number("Direction vector Y component.") },
                    {
                        "count",
                        ToolSchema.Integer(
                            "Number of pattern instances in this direction.",
                            2)
                    },
                    {
                        "spacing",
                        ToolSchema.Number(
                            "Spacing between instances in millimeters.",
                            0)
                    }
                },
                "x",
                "y",
                "count",
                "spacing");
            schema["description"] = description;
            return schema;
        }

        /// <summary>
        /// Describes an array of segment-name strings, the shape read by GetRequiredStringArray for
        /// the entities key.
        /// </summary>
        public static Dictionary<string, object> EntityArray(string description)
        {
            return ToolSchema.Array(
                description,
                ToolSchema.String("Sketch segment name, for example Line1."));
        }
    }
}
