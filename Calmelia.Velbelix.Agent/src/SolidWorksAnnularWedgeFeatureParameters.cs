/*
 * Plain data holder for an annular wedge feature: radii, angles in degrees and depth around a
 * center point, plus merge and naming options, with no validation of its own.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksAnnularWedgeFeatureParameters
    {
        public double InnerRadiusMillimeters { get; set; }
        public double OuterRadiusMillimeters { get; set; }
        public double CenterAngleDegrees { get; set; }
        public double AngleWidthDegrees { get; set; }
        public double DepthMillimeters { get; set; }
        public SolidWorksSketchPoint Center { get; set; }
        public int ArcSegments { get; set; }
        public bool Merge { get; set; }
        public string TargetName { get; set; }
        public string FeatureName { get; set; }
    }
}
