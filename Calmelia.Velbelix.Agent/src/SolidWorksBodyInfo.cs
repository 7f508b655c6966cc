/*
 * Describes one body of a document, with its face and edge records held in lists that the
 * constructor creates empty. The face and edge counts are set separately from those lists and are
 * not tied to them.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksBodyInfo
    {
        public string Name { get; set; }

        public int Type { get; set; }

        public bool Visible { get; set; }

        public double MassKilograms { get; set; }

        public double VolumeCubicMeters { get; set; }

        public double SurfaceAreaSquareMeters { get; set; }

        public int FaceCount { get; set; }

        public List<SolidWorksFaceInfo> Faces { get; private set; }

        public int EdgeCount { get; set; }

        public List<SolidWorksEdgeInfo> Edges { get; private set; }

        public SolidWorksBodyInfo()
        {
            Faces = new List<SolidWorksFaceInfo>();
            Edges = new List<SolidWorksEdgeInfo>();
        }
    }
}
