/*
 * Holds mass properties in SI units (kilograms, cubic meters, square meters and meters), unlike
 * the millimeter values in the other info types.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksMassPropertyInfo
    {
        public double MassKilograms { get; set; }

        public double VolumeCubicMeters { get; set; }

        public double SurfaceAreaSquareMeters { get; set; }

        public double CenterOfMassXMeters { get; set; }

        public double CenterOfMassYMeters { get; set; }

        public double CenterOfMassZMeters { get; set; }
    }
}
