/*
 * Holds a 3D spline path request, meaning its points, closed and construction flags, and an
 * optional sketch name; only the constructor assigns the points list.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorks3DSplinePathParameters
    {
        public List<SolidWorksSketchPoint> Points { get; private set; }
        public bool Closed { get; set; }
        public bool Construction { get; set; }
        public string SketchName { get; set; }

        public SolidWorks3DSplinePathParameters()
        {
            Points = new List<SolidWorksSketchPoint>();
        }
    }
}
