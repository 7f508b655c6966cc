/*
 * Describes a fillet request: the named entities to round and how they are selected, one radius in
 * millimeters, tangent propagation, and the feature name.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksFilletFeatureParameters
    {
        public string[] SelectionNames { get; set; }

        public SolidWorksFeatureSelectionType SelectionType { get; set; }

        public double RadiusMillimeters { get; set; }

        public bool TangentPropagation { get; set; }

        public bool KeepFeatures { get; set; }

        public string FeatureName { get; set; }
    }
}
