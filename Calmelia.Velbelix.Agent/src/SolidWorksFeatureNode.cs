/*
 * Represents one entry in a feature tree with its name, type name and suppression state. The
 * constructor creates an empty SubFeatures list and its setter is private, so children are added
 * to that list rather than replacing it.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksFeatureNode
    {
        public SolidWorksFeatureNode()
        {
            SubFeatures = new List<SolidWorksFeatureNode>();
        }

        public string Name { get; set; }

        public string TypeName { get; set; }

        public bool IsSuppressed { get; set; }

        public List<SolidWorksFeatureNode> SubFeatures { get; private set; }
    }
}
