/*
 * Carries one face's listing data: its selector, index, face id and owning feature name, plus its
 * area in square millimeters and the center and size of its bounding box in millimeters.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksFaceInfo
    {
        public string Selector { get; set; }

        public int Index { get; set; }

        public int FaceId { get; set; }

        public string FeatureName { get; set; }

        public double AreaSquareMillimeters { get; set; }

        public double CenterXMillimeters { get; set; }

        public double CenterYMillimeters { get; set; }

        public double CenterZMillimeters { get; set; }

        public double SizeXMillimeters { get; set; }

        public double SizeYMillimeters { get; set; }

        public double SizeZMillimeters { get; set; }
    }
}
