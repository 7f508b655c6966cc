/*
 * Describes a mirror request: the plane to mirror about, the entities to copy and how they are
 * selected, and switches for geometry-only copying, merging, knitting, visual properties and
 * scope.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksMirrorFeatureParameters
    {
        public string MirrorPlane { get; set; }

        public string[] SelectionNames { get; set; }

        public SolidWorksMirrorSelectionType SelectionType { get; set; }

        public bool GeometryPattern { get; set; }

        public bool Merge { get; set; }

        public bool Knit { get; set; }

        public bool PropagateVisualProperties { get; set; }

        public SolidWorksMirrorFeatureScope Scope { get; set; }

        public string FeatureName { get; set; }
    }
}
