/*
 * Carries the settings for one chamfer request as plain settable values. A double cannot be null,
 * so HasDistance2 and HasAngle are the flags that mark whether the paired second distance and
 * angle were given. SelectionNames starts out null.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksChamferFeatureParameters
    {
        public string[] SelectionNames { get; set; }

        public SolidWorksFeatureSelectionType SelectionType { get; set; }

        public SolidWorksChamferMode Mode { get; set; }

        public double DistanceMillimeters { get; set; }

        public double Distance2Millimeters { get; set; }

        public bool HasDistance2 { get; set; }

        public double AngleDegrees { get; set; }

        public bool HasAngle { get; set; }

        public bool FlipDirection { get; set; }

        public bool TangentPropagation { get; set; }

        public bool KeepFeatures { get; set; }

        public string FeatureName { get; set; }
    }
}
