/*
 * Parameter and result types passed among the agent's SolidWorks automation code. They describe
 * sketch entities (lines, arcs, circles, ellipses, polygons, rectangles, splines, text), sketch
 * operations (patterns, mirror, offset, constraints, dimensions), a simplified spur gear feature,
 * and STEP verification inputs and outputs. Most types are plain settable property bags with no
 * behavior; constructors only seed lists, the origin point or text defaults, so callers can add to
 * them without null checks. Optional values use a Has... flag paired with its companion value, so
 * a real zero or false is not confused with "not supplied". The verification result gathers
 * nullable measurements and a list of checks, and renders them as invariant-culture text through
 * ToDisplayText, which calls each check's own ToDisplayText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Inputs for one simplified spur gear feature; the diameters come in an External... group and
    /// a Ring... group next to Kind, and the class itself does not tie Kind to either group.
    /// </summary>
    internal sealed class SolidWorksSimplifiedSpurGearFeatureParameters
    {
        public SolidWorksSimplifiedSpurGearKind Kind { get; set; }
        public int Teeth { get; set; }
        public double FaceWidthMillimeters { get; set; }
        /// <summary>
        /// Read PitchDiameterMillimeters only when HasPitchDiameter is true; otherwise it keeps its
        /// default of 0.0, which would otherwise look like a supplied value.
        /// </summary>
        public double PitchDiameterMillimeters { get; set; }
        public bool HasPitchDiameter { get; set; }
        public double ExternalRootDiameterMillimeters { get; set; }
        public double ExternalOutsideDiameterMillimeters { get; set; }
        public double RingOutsideDiameterMillimeters { get; set; }
        public double RingInternalRootDiameterMillimeters { get; set; }
        public double RingInternalTipDiameterMillimeters { get; set; }
        /// <summary>
        /// Same pairing as the pitch diameter: HasBoreDiameter says whether BoreDiameterMillimeters
        /// was given, so a bore of 0.0 can still be told apart from "no bore".
        /// </summary>
        public double BoreDiameterMillimeters { get; set; }
        public bool HasBoreDiameter { get; set; }
        /// <summary>
        /// No constructor runs here, so Center stays null until a caller sets it, unlike the text
        /// parameters, which start at a new origin point.
        /// </summary>
        public SolidWorksSketchPoint Center { get; set; }
        public double RotationDegrees { get; set; }
        public bool Merge { get; set; }
        public string TargetName { get; set; }
        public string FeatureName { get; set; }
    }

    /// <summary>
    /// An arc fixed by its center and two end points; Direction decides which way it sweeps from
    /// Start to End, and Construction marks it as construction geometry.
    /// </summary>
    internal sealed class SolidWorksSketchArcParameters
    {
        public SolidWorksSketchPoint Center { get; set; }
        public SolidWorksSketchPoint Start { get; set; }
        public SolidWorksSketchPoint End { get; set; }
        public SolidWorksSketchArcDirection Direction { get; set; }
        public bool Construction { get; set; }
    }

    internal sealed class SolidWorksSketchCircleParameters
    {
        public SolidWorksSketchPoint Center { get; set; }
        public double RadiusMillimeters { get; set; }
        public bool Construction { get; set; }
    }

    /// <summary>
    /// Entities holds names that refer to existing sketch entities rather than the entities
    /// themselves, so callers must resolve each name before patterning.
    /// </summary>
    internal sealed class SolidWorksSketchCircularPatternParameters
    {
        public string[] Entities { get; set; }
        public SolidWorksSketchPoint Center { get; set; }
        public int Count { get; set; }
        public double AngleDegrees { get; set; }
        public bool EqualSpacing { get; set; }
        public bool RotateEntities { get; set; }
    }

    /// <summary>
    /// Holds up to three entity names; how many of Entity1, Entity2 and Entity3 matter depends on
    /// Type, and unused ones may stay null.
    /// </summary>
    internal sealed class SolidWorksSketchConstraintParameters
    {
        public SolidWorksSketchConstraintType Type { get; set; }
        public string Entity1 { get; set; }
        public string Entity2 { get; set; }
        public string Entity3 { get; set; }
    }

    /// <summary>
    /// One dimension: Type selects the kind, Entity names the target, and Position places the
    /// dimension text.
    /// </summary>
    internal sealed class SolidWorksSketchDimensionParameters
    {
        public SolidWorksSketchDimensionType Type { get; set; }
        public string Entity { get; set; }
        public double Value { get; set; }
        public SolidWorksSketchPoint Position { get; set; }
    }

    internal sealed class SolidWorksSketchEllipseParameters
    {
        public SolidWorksSketchPoint Center { get; set; }
        public double MajorAxisLengthMillimeters { get; set; }
        public double MajorAxisAngleDegrees { get; set; }
        public double MinorAxisLengthMillimeters { get; set; }
        public bool Construction { get; set; }
    }

    /// <summary>
    /// Summary of one sketch feature; SegmentCount is stored apart from Segments, so it need not
    /// equal Segments.Count.
    /// </summary>
    internal sealed class SolidWorksSketchInfo
    {
        public SolidWorksSketchInfo()
        {
            // The list is created up front and its setter is private, so callers fill it with Add
            // instead of replacing it, and it is never null.
            Segments = new List<SolidWorksSketchSegmentInfo>();
        }

        public string FeatureName { get; set; }
        public string FeatureTypeName { get; set; }
        public int SegmentCount { get; set; }
        public int PointCount { get; set; }
        public List<SolidWorksSketchSegmentInfo> Segments { get; private set; }
    }

    /// <summary>
    /// A pattern along up to two directions, each with its own vector, count and spacing.
    /// </summary>
    internal sealed class SolidWorksSketchLinearPatternParameters
    {
        public string[] Entities { get; set; }
        public SolidWorksSketchPatternDirection Direction1 { get; set; }
        public SolidWorksSketchPatternDirection Direction2 { get; set; }
    }

    internal sealed class SolidWorksSketchLineParameters
    {
        public SolidWorksSketchPoint Start { get; set; }
        public SolidWorksSketchPoint End { get; set; }
        public bool Construction { get; set; }
    }

    internal sealed class SolidWorksSketchMirrorParameters
    {
        public string[] Entities { get; set; }
        public string MirrorLine { get; set; }
        public bool Copy { get; set; }
    }

    internal sealed class SolidWorksSketchOffsetParameters
    {
        public string[] Entities { get; set; }
        public double DistanceMillimeters { get; set; }
        public SolidWorksSketchOffsetSide Side { get; set; }
        public SolidWorksSketchOffsetCorner Corner { get; set; }
        public bool Cap { get; set; }
    }

    /// <summary>
    /// X and Y give the direction vector; Count and SpacingMillimeters say how many copies to place
    /// and how far apart.
    /// </summary>
    internal sealed class SolidWorksSketchPatternDirection
    {
        public double X { get; set; }
        public double Y { get; set; }
        public int Count { get; set; }
        public double SpacingMillimeters { get; set; }
    }

    internal sealed class SolidWorksSketchPoint
    {
        /// <summary>
        /// Chains to the three-argument constructor, so a default point is the origin (0, 0, 0).
        /// </summary>
        public SolidWorksSketchPoint()
            : this(0.0, 0.0, 0.0)
        {
        }

        public SolidWorksSketchPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>
    /// Inscribed selects whether RadiusMillimeters is measured to the vertices or to the side
    /// midpoints, and RotationDegrees turns the polygon about Center.
    /// </summary>
    internal sealed class SolidWorksSketchPolygonParameters
    {
        public SolidWorksSketchPoint Center { get; set; }
        public int Sides { get; set; }
        public double RadiusMillimeters { get; set; }
        public double RotationDegrees { get; set; }
        public bool Inscribed { get; set; }
        public bool Construction { get; set; }
    }

    internal sealed class SolidWorksSketchRectangleParameters
    {
        public SolidWorksSketchPoint Corner1 { get; set; }
        public SolidWorksSketchPoint Corner2 { get; set; }
        public bool Centered { get; set; }
        public bool Construction { get; set; }
    }

    internal sealed class SolidWorksSketchSegmentInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Type is kept as a raw integer with no enum mapping here.
        /// </summary>
        public int Type { get; set; }
        public double LengthMillimeters { get; set; }
        public bool ConstructionGeometry { get; set; }
    }

    internal sealed class SolidWorksSketchSplineParameters
    {
        public SolidWorksSketchSplineParameters()
        {
            // Created here with a private setter, so the point list starts empty and is filled in
            // place; Closed tells whether the spline returns to its first point.
            Points = new List<SolidWorksSketchPoint>();
        }

        public List<SolidWorksSketchPoint> Points { get; private set; }
        public bool Closed { get; set; }
        public bool Construction { get; set; }
    }

    internal sealed class SolidWorksSketchTextParameters
    {
        /// <summary>
        /// Defaults give a text that sits at the origin, is left-aligned, picks its path entity
        /// type automatically, and has width and spacing at 100 percent, meaning unscaled.
        /// </summary>
        public SolidWorksSketchTextParameters()
        {
            Position = new SolidWorksSketchPoint();
            Alignment = SolidWorksSketchTextAlignment.Left;
            PathEntityType = SolidWorksSketchTextPathEntityType.Auto;
            WidthFactorPercent = 100;
            CharacterSpacingPercent = 100;
        }

        public string Text { get; set; }
        public SolidWorksSketchPoint Position { get; set; }
        public string PathEntity { get; set; }
        public SolidWorksSketchTextPathEntityType PathEntityType { get; set; }
        public SolidWorksSketchTextAlignment Alignment { get; set; }
        public bool FlipDirection { get; set; }
        public bool HorizontalMirror { get; set; }
        public int WidthFactorPercent { get; set; }
        public int CharacterSpacingPercent { get; set; }
        /// <summary>
        /// Height, bold, italic, underline and rotation each pair a Has... flag with its value, so
        /// an explicit false or 0 can be told apart from "leave as is".
        /// </summary>
        public bool HasHeight { get; set; }
        public double HeightMillimeters { get; set; }
        public string FontName { get; set; }
        public bool HasBold { get; set; }
        public bool Bold { get; set; }
        public bool HasItalic { get; set; }
        public bool Italic { get; set; }
        public bool HasUnderline { get; set; }
        public bool Underline { get; set; }
        public bool HasRotation { get; set; }
        public double RotationDegrees { get; set; }

        /// <summary>
        /// True when any Has... flag is set or FontName is non-blank. A setting of HasBold = true
        /// with Bold = false still counts. Width, spacing, alignment, flip and mirror do not count,
        /// so text with only WidthFactorPercent = 80 returns false.
        /// </summary>
        public bool HasCustomTextFormat
        {
            get { return HasHeight || !string.IsNullOrWhiteSpace(FontName) || HasBold || HasItalic || HasUnderline || HasRotation; }
        }
    }

    /// <summary>
    /// Outcome of one named verification check, rendered as a single line.
    /// </summary>
    internal sealed class SolidWorksStepVerificationCheck
    {
        public string Name { get; set; }
        public bool Passed { get; set; }
        public string Detail { get; set; }

        public string ToDisplayText()
        {
            // A blank Name becomes "check", and " - Detail" is added only for a non-blank Detail;
            // for example, Name null, Passed false, Detail "x" gives "check: FAIL - x".
            return (string.IsNullOrWhiteSpace(Name) ? "check" : Name) + ": " + (Passed ? "PASS" : "FAIL") + (string.IsNullOrWhiteSpace(Detail) ? string.Empty : " - " + Detail);
        }
    }

    /// <summary>
    /// Expected values and min/max bounds for checking a STEP file; each is applied only when its
    /// Has... flag is true, so a bound of 0 can still be requested.
    /// </summary>
    internal sealed class SolidWorksStepVerificationParameters
    {
        public string StepFilePath { get; set; }
        public string VerifierPath { get; set; }
        public bool Overwrite { get; set; }
        public bool HasExpectedSolidCount { get; set; }
        public int ExpectedSolidCount { get; set; }
        public bool HasExpectedFaceCount { get; set; }
        public int ExpectedFaceCount { get; set; }
        public bool HasExpectedEdgeCount { get; set; }
        public int ExpectedEdgeCount { get; set; }
        public bool HasExpectedVertexCount { get; set; }
        public int ExpectedVertexCount { get; set; }
        public bool HasExpectedPlanarFaceCount { get; set; }
        public int ExpectedPlanarFaceCount { get; set; }
        public bool HasMinBoundingBoxSizeXMillimeters { get; set; }
        public double MinBoundingBoxSizeXMillimeters { get; set; }
        public bool HasMaxBoundingBoxSizeXMillimeters { get; set; }
        public double MaxBoundingBoxSizeXMillimeters { get; set; }
        public bool HasMinBoundingBoxSizeYMillimeters { get; set; }
        public double MinBoundingBoxSizeYMillimeters { get; set; }
        public bool HasMaxBoundingBoxSizeYMillimeters { get; set; }
        public double MaxBoundingBoxSizeYMillimeters { get; set; }
        public bool HasMinBoundingBoxSizeZMillimeters { get; set; }
        public double MinBoundingBoxSizeZMillimeters { get; set; }
        public bool HasMaxBoundingBoxSizeZMillimeters { get; set; }
        public double MaxBoundingBoxSizeZMillimeters { get; set; }
        public bool HasMinVolumeCubicMillimeters { get; set; }
        public double MinVolumeCubicMillimeters { get; set; }
        public bool HasMaxVolumeCubicMillimeters { get; set; }
        public double MaxVolumeCubicMillimeters { get; set; }
    }

    /// <summary>
    /// Each measurement is nullable so that null means "not reported" rather than zero; Checks
    /// starts as an empty list that callers add to.
    /// </summary>
    internal sealed class SolidWorksStepVerificationResult
    {
        public SolidWorksStepVerificationResult()
        {
            Checks = new List<SolidWorksStepVerificationCheck>();
        }

        public bool Passed { get; set; }
        public string StepFilePath { get; set; }
        public string VerifierPath { get; set; }
        public int? SolidCount { get; set; }
        public int? FaceCount { get; set; }
        public int? EdgeCount { get; set; }
        public int? VertexCount { get; set; }
        public int? PlanarFaceCount { get; set; }
        public int? PrincipalPlaneXCount { get; set; }
        public int? PrincipalPlaneYCount { get; set; }
        public int? PrincipalPlaneZCount { get; set; }
        public double? VolumeCubicMillimeters { get; set; }
        public double? PlanarFaceAreaSquareMillimeters { get; set; }
        public double? BoundingBoxMinXMillimeters { get; set; }
        public double? BoundingBoxMinYMillimeters { get; set; }
        public double? BoundingBoxMinZMillimeters { get; set; }
        public double? BoundingBoxMaxXMillimeters { get; set; }
        public double? BoundingBoxMaxYMillimeters { get; set; }
        public double? BoundingBoxMaxZMillimeters { get; set; }
        public double? BoundingBoxSizeXMillimeters { get; set; }
        public double? BoundingBoxSizeYMillimeters { get; set; }
        public double? BoundingBoxSizeZMillimeters { get; set; }
        public double? CenterXMillimeters { get; set; }
        public double? CenterYMillimeters { get; set; }
        public double? CenterZMillimeters { get; set; }
        public string VerifierMessage { get; set; }
        public List<SolidWorksStepVerificationCheck> Checks { get; private set; }

        public string ToDisplayText()
        {
            // The three header lines are always present, with blank paths shown as "-"; every
            // later line appears only when its data is present.
            List<string> lines = new List<string>()
            {
                "SolidWorks STEP self-verification: " + (Passed ? "PASS" : "FAIL"),
                "STEP file: " + EmptyToDash(StepFilePath),
                "Verifier: " + EmptyToDash(VerifierPath)
            };

            // Counts use the invariant culture, so digits never gain culture-specific grouping and
            // the text parses the same everywhere.
            if (SolidCount.HasValue) lines.Add("solidCount=" + SolidCount.Value.ToString(CultureInfo.InvariantCulture));
            if (FaceCount.HasValue) lines.Add("faceCount=" + FaceCount.Value.ToString(CultureInfo.InvariantCulture));
            if (EdgeCount.HasValue) lines.Add("edgeCount=" + EdgeCount.Value.ToString(CultureInfo.InvariantCulture));
            if (VertexCount.HasValue) lines.Add("vertexCount=" + VertexCount.Value.ToString(CultureInfo.InvariantCulture));
            if (PlanarFaceCount.HasValue) lines.Add("planarFaceCount=" + PlanarFaceCount.Value.ToString(CultureInfo.InvariantCulture));
            // "0.###" gives at most three decimals and drops trailing zeros: 3.14159 prints as
            // "3.142", 12.50 as "12.5" and 7.0 as "7".
            if (VolumeCubicMillimeters.HasValue) lines.Add("volumeCubicMillimeters=" + VolumeCubicMillimeters.Value.ToString("0.###", CultureInfo.InvariantCulture));
            if (PlanarFaceAreaSquareMillimeters.HasValue) lines.Add("planarFaceAreaSquareMillimeters=" + PlanarFaceAreaSquareMillimeters.Value.ToString("0.###", CultureInfo.InvariantCulture));
            // A triple is printed only when all three parts have values; a partial set is left out
            // entirely rather than shown with dashes. The BoundingBoxMin and BoundingBoxMax
            // coordinates are not printed at all.
            if (BoundingBoxSizeXMillimeters.HasValue && BoundingBoxSizeYMillimeters.HasValue && BoundingBoxSizeZMillimeters.HasValue)
            {
                lines.Add("boundingBoxSizeMillimeters=(" + FormatNullableDouble(BoundingBoxSizeXMillimeters) + ", " + FormatNullableDouble(BoundingBoxSizeYMillimeters) + ", " + FormatNullableDouble(BoundingBoxSizeZMillimeters) + ")");
            }
            if (CenterXMillimeters.HasValue && CenterYMillimeters.HasValue && CenterZMillimeters.HasValue)
            {
                lines.Add("centerMillimeters=(" + FormatNullableDouble(CenterXMillimeters) + ", " + FormatNullableDouble(CenterYMillimeters) + ", " + FormatNullableDouble(CenterZMillimeters) + ")");
            }
            // Counts for the three principal planes appear together on one line, and only when all
            // three are known.
            if (PrincipalPlaneXCount.HasValue && PrincipalPlaneYCount.HasValue && PrincipalPlaneZCount.HasValue)
            {
                lines.Add("principalPlaneCounts=(x:" + PrincipalPlaneXCount.Value.ToString(CultureInfo.InvariantCulture)
                    + ", y:" + PrincipalPlaneYCount.Value.ToString(CultureInfo.InvariantCulture)
                    + ", z:" + PrincipalPlaneZCount.Value.ToString(CultureInfo.InvariantCulture) + ")");
            }
            if (!string.IsNullOrWhiteSpace(VerifierMessage)) lines.Add("Verifier message: " + VerifierMessage);
            // The "Checks:" heading is written only when there is at least one check, with each
            // check indented on its own line.
            if (Checks.Count > 0)
            {
                lines.Add("Checks:");
                for (int index = 0; index < Checks.Count; index++)
                {
                    lines.Add("  - " + Checks[index].ToDisplayText());
                }
            }
            // Lines are joined with the platform newline, and no newline follows the last line.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        private static string EmptyToDash(string value)
        {
            // Null, empty or whitespace-only input becomes "-"; anything else is returned
            // unchanged.
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private static string FormatNullableDouble(double? value)
        {
            // Uses the same "0.###" invariant format as the volume line and shows "-" for null.
            return value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "-";
        }
    }
}
