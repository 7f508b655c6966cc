/*
 * Describes an involute spur gear to build: tooth count, module, face width, pressure angle, an
 * optional bore, placement by center point and rotation, backlash, profile shift and the target to
 * build on.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksInvoluteSpurGearFeatureParameters
    {
        /// <summary>
        /// The constructor gives a new non-null Center, takes face width and pressure angle from
        /// InvoluteSpurGearGeometry, and targets front. Teeth and ModuleMillimeters stay 0 until
        /// they are set.
        /// </summary>
        public SolidWorksInvoluteSpurGearFeatureParameters()
        {
            Center = new SolidWorksSketchPoint();
            FaceWidthMillimeters = InvoluteSpurGearGeometry.DefaultFaceWidthMillimeters;
            PressureAngleDegrees = InvoluteSpurGearGeometry.DefaultPressureAngleDegrees;
            TargetName = "front";
        }

        public int Teeth { get; set; }

        public double ModuleMillimeters { get; set; }

        public double FaceWidthMillimeters { get; set; }

        public double PressureAngleDegrees { get; set; }

        public double BoreDiameterMillimeters { get; set; }

        public bool HasBoreDiameter { get; set; }

        public SolidWorksSketchPoint Center { get; set; }

        public double RotationDegrees { get; set; }

        public double BacklashMillimeters { get; set; }

        public double ProfileShiftCoefficient { get; set; }

        public string TargetName { get; set; }

        public string FeatureName { get; set; }
    }
}
