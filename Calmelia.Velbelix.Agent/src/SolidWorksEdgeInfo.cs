/*
 * Carries one edge's listing data: a selector string, an index, its length, and the center and
 * size of its bounding box, all in millimeters.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksEdgeInfo
    {
        public string Selector { get; set; }

        public int Index { get; set; }

        public double LengthMillimeters { get; set; }

        public double CenterXMillimeters { get; set; }

        public double CenterYMillimeters { get; set; }

        public double CenterZMillimeters { get; set; }

        public double SizeXMillimeters { get; set; }

        public double SizeYMillimeters { get; set; }

        public double SizeZMillimeters { get; set; }
    }
}
