/*
 * Mutable record of one selected object, filled by SolidWorksSelectionReader. It holds the kind
 * and pick source, names, a selector string for faces and edges, planarity, and the numeric
 * selection type with its name. HasPlanarInfo marks whether IsPlanar was actually set.
 */
namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksSelectionItem
    {
        public string Kind { get; set; }

        public string Source { get; set; }

        public string DisplayName { get; set; }

        public string Selector { get; set; }

        public string TypeName { get; set; }

        public string FeatureName { get; set; }

        public string BodyName { get; set; }

        public bool IsPlanar { get; set; }

        public bool HasPlanarInfo { get; set; }

        public int SelectionType { get; set; }

        public string SelectionTypeName { get; set; }

        public SolidWorksSelectionItem()
        {
        }
    }
}
