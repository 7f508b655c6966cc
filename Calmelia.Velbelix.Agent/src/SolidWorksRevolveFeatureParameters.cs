/*
 * Settable fields describing one revolve request: operation, target, sketch and axis, direction,
 * angles in degrees, thin-feature options, merge and the requested name. Nothing here checks the
 * values. SecondAngleDegrees is zero whether or not a second side was given, so HasSecondAngle is
 * what marks that it was supplied.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksRevolveFeatureParameters
    {
        public SolidWorksRevolveOperation Operation { get; set; }

        public SolidWorksRevolveTarget Target { get; set; }

        public string SketchName { get; set; }

        public string AxisName { get; set; }

        public SolidWorksRevolveAxisType AxisType { get; set; }

        public SolidWorksRevolveDirection Direction { get; set; }

        public double AngleDegrees { get; set; }

        /// <summary>双向旋转的第二侧角度，单位度。</summary>
        public double SecondAngleDegrees { get; set; }

        /// <summary>是否提供第二侧角度。</summary>
        public bool HasSecondAngle { get; set; }

        public bool Reverse { get; set; }

        public SolidWorksThinFeatureParameters ThinFeature { get; set; }

        public bool Merge { get; set; }

        /// <summary>用户要求的旋转特征名称。</summary>
        public string FeatureName { get; set; }

        public SolidWorksRevolveFeatureParameters()
        {
        }
    }
}
