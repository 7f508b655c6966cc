/*
 * A mutable 2D coordinate pair, which starts at (0, 0) when new.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class AutoCADPoint
    {
        public AutoCADPoint()
        {
        }

        public double X { get; set; }

        public double Y { get; set; }
    }
}
