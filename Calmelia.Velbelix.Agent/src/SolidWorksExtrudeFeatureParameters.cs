/*
 * Describes one extrude request: what to extrude (the current sketch, the current selection or a
 * named sketch), whether it adds material, cuts, makes a surface or thickens, and how far it goes.
 * Depth and draft angle each have a Has flag, because a double left at 0 cannot show whether it
 * was given.
 */
namespace Calmelia.Velbelix.Agent
{
    /// <summary>
    /// Blind is the first member, so a new parameter object has this end condition until it is set,
    /// just as Operation starts as Boss and Target as CurrentSketch.
    /// </summary>
    internal enum SolidWorksExtrudeEndCondition
    {
        Blind,
        ThroughAll,
        UpToVertex,
        UpToSurface,
        OffsetFromSurface,
        MidPlane,
        UpToNext,
        UpToModifiedReference,
    }

    internal enum SolidWorksExtrudeOperation
    {
        Boss,
        Cut,
        Surface,
        Thicken,
    }

    internal enum SolidWorksExtrudeTarget
    {
        CurrentSketch,
        CurrentSelection,
        SketchName,
    }

    internal sealed class SolidWorksExtrudeFeatureParameters
    {
        public SolidWorksExtrudeOperation Operation { get; set; }

        public SolidWorksExtrudeTarget Target { get; set; }

        public string SketchName { get; set; }

        public SolidWorksExtrudeEndCondition EndCondition { get; set; }

        public double DepthMillimeters { get; set; }

        public bool HasDepth { get; set; }

        public bool Reverse { get; set; }

        public bool Merge { get; set; }

        public double DraftAngleDegrees { get; set; }

        public bool HasDraft { get; set; }

        public SolidWorksThinFeatureParameters ThinFeature { get; set; }

        public string EndReferenceName { get; set; }

        public string FeatureName { get; set; }
    }
}
