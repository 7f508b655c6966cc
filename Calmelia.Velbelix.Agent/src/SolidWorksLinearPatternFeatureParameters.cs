/*
 * Describes a linear pattern: the seed entities and how they are selected, two direction slots,
 * and options for geometry-only copying, varying sketches, visual property propagation and scope.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksLinearPatternFeatureParameters
    {
        public string[] SelectionNames { get; set; }

        public SolidWorksPatternSeedSelectionType SelectionType { get; set; }

        public SolidWorksLinearPatternDirection Direction1 { get; set; }

        public SolidWorksLinearPatternDirection Direction2 { get; set; }

        public bool GeometryPattern { get; set; }

        public bool VarySketch { get; set; }

        public bool PropagateVisualProperties { get; set; }

        public SolidWorksPatternFeatureScope Scope { get; set; }

        public string FeatureName { get; set; }
    }

    /// <summary>
    /// One pattern direction: a reference entity name, an instance count, spacing in millimeters, a
    /// reverse switch and a seed-only switch.
    /// </summary>
    internal sealed class SolidWorksLinearPatternDirection
    {
        public string ReferenceName { get; set; }

        public int Count { get; set; }

        public double SpacingMillimeters { get; set; }

        public bool Reverse { get; set; }

        public bool PatternSeedOnly { get; set; }
    }
}
