/*
 * Named options for the SolidWorks operations: planes, selection kinds, hole wizard types,
 * standards and end conditions, pattern and mirror scopes, sketch text, constraint and dimension
 * kinds, revolve, sweep, chamfer and gear choices, and how a session was obtained. No member sets
 * a value except the hole standard's Auto alias, so every other member's number is its position
 * counted from zero, and the first member is the default of an unset field.
 */
namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Front is 0, Top 1 and Right 2.
    /// </summary>
    internal enum SolidWorksReferencePlane
    {
        Front,
        Top,
        Right,
    }

    internal enum SolidWorksFeatureSelectionType
    {
        /// <summary>
        /// Auto is 0, so an unset field of this type reads as Auto.
        /// </summary>
        Auto,
        Edge,
        Face,
        Vertex,
    }

    internal enum SolidWorksHoleWizardType
    {
        Simple,
        Clearance,
        Counterbore,
        Countersink,
        Tap,
        PipeTap,
        StraightSlot,
        CounterboreSlot,
        CountersinkSlot,
    }

    /// <summary>
    /// Auto is Unset, so the controller guesses the standard from the hole size.
    /// </summary>
    internal enum SolidWorksHoleWizardStandard
    {
        Unset,
        Auto = Unset,
        /// <summary>
        /// Because Auto shares Unset's value, AnsiMetric is 1 rather than 2, and the value 0 may
        /// print or parse under either name.
        /// </summary>
        AnsiMetric,
        AnsiInch,
        Iso,
        Din,
        Jis,
        Gb,
        Bsi,
        Ks,
        Is,
        As,
        Dme,
        HascoMetric,
        HelicoilMetric,
        HelicoilInch,
        PemMetric,
        PemInch,
    }

    internal enum SolidWorksHoleWizardEndCondition
    {
        /// <summary>
        /// ThroughAll is 0 here.
        /// </summary>
        ThroughAll,
        Blind,
        UpToNext,
        UpToSelection,
        OffsetFromSurface,
    }

    internal enum SolidWorksHoleWizardThreadEndCondition
    {
        /// <summary>
        /// Blind is 0 here but 1 in the hole end condition, so the two enums cannot be converted
        /// into each other by value.
        /// </summary>
        Blind,
        ThroughAll,
        ThroughNext,
    }

    internal enum SolidWorksPatternFeatureScope
    {
        /// <summary>
        /// The pattern and mirror scope enums list the same members in the same order, so their
        /// values match.
        /// </summary>
        AllBodies,
        SelectedBodiesAuto,
        SelectedBodies,
    }

    internal enum SolidWorksMirrorFeatureScope
    {
        AllBodies,
        SelectedBodiesAuto,
        SelectedBodies,
    }

    /// <summary>
    /// Matches SolidWorksMirrorSelectionType member for member, value for value.
    /// </summary>
    internal enum SolidWorksPatternSeedSelectionType
    {
        Auto,
        Feature,
        Face,
        Body,
    }

    internal enum SolidWorksMirrorSelectionType
    {
        Auto,
        Feature,
        Face,
        Body,
    }

    /// <summary>
    /// OneSide is 0, the default.
    /// </summary>
    internal enum SolidWorksThinFeatureSide
    {
        OneSide,
        Reverse,
        MidPlane,
        TwoSides,
    }

    internal enum SolidWorksSketchTextPathEntityType
    {
        Auto,
        SketchSegment,
        ExternalSketchSegment,
        Edge,
        Curve,
    }

    internal enum SolidWorksSketchTextAlignment
    {
        Left,
        Center,
        Right,
        FullyJustified,
    }

    /// <summary>
    /// Twelve constraint kinds, with Coincident at 0.
    /// </summary>
    internal enum SolidWorksSketchConstraintType
    {
        Coincident,
        Colinear,
        Concentric,
        Equal,
        Fix,
        Horizontal,
        Midpoint,
        Parallel,
        Perpendicular,
        Symmetric,
        Tangent,
        Vertical,
    }

    internal enum SolidWorksSketchDimensionType
    {
        Linear,
        Angular,
        Diameter,
        Radial,
    }

    /// <summary>
    /// Clockwise is 0, so an unset direction reads as clockwise.
    /// </summary>
    internal enum SolidWorksSketchArcDirection
    {
        Clockwise,
        Counterclockwise,
    }

    internal enum SolidWorksSketchOffsetSide
    {
        Left,
        Right,
        Both,
    }

    internal enum SolidWorksSketchOffsetCorner
    {
        Sharp,
        Round,
        Natural,
    }

    internal enum SolidWorksRevolveDirection
    {
        OneDirection,
        MidPlane,
        TwoDirection,
    }

    internal enum SolidWorksRevolveAxisType
    {
        Auto,
        SketchSegment,
        ReferenceAxis,
        Edge,
    }

    internal enum SolidWorksRevolveOperation
    {
        /// <summary>
        /// Boss is 0 here, as in both sweep operation enums, so an unset operation reads as Boss.
        /// </summary>
        Boss,
        Cut,
    }

    internal enum SolidWorksRevolveTarget
    {
        /// <summary>
        /// CurrentSketch is 0, the default target.
        /// </summary>
        CurrentSketch,
        CurrentSelection,
        SketchName,
    }

    internal enum SolidWorksSweepOperation
    {
        Boss,
        Cut,
    }

    internal enum SolidWorksSweepProfileOperation
    {
        Boss,
        Cut,
    }

    internal enum SolidWorksConnectionSource
    {
        /// <summary>
        /// ReusedCachedInstance is 0.
        /// </summary>
        ReusedCachedInstance,
        AttachedToRunningInstance,
        StartedNewInstance,
    }

    internal enum SolidWorksChamferMode
    {
        /// <summary>
        /// EqualDistance is 0, the default mode.
        /// </summary>
        EqualDistance,
        DistanceAngle,
        DistanceDistance,
    }

    internal enum SolidWorksSimplifiedSpurGearKind
    {
        /// <summary>
        /// External is 0, the default kind.
        /// </summary>
        External,
        InternalRing,
    }
}
