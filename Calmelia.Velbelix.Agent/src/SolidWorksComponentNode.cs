/*
 * Forms an assembly tree: each node holds one component's reference data and a Children list of
 * further nodes. That list is created empty, so a leaf node has an empty list rather than null.
 */
using System.Collections.Generic;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksComponentNode
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string ReferencedConfiguration { get; set; }

        public bool IsSuppressed { get; set; }

        public bool IsHidden { get; set; }

        public List<SolidWorksComponentNode> Children { get; private set; }

        public SolidWorksComponentNode()
        {
            Children = new List<SolidWorksComponentNode>();
        }
    }
}
