/*
 * Holds a snapshot of one SolidWorks document: scalar descriptors, separate integer counts, and
 * lists of per-item records for configurations, properties, features, sketches, dimensions,
 * bodies, components and drawing views. Code that fills it sets the scalars and appends to the
 * lists. The list properties have private setters, so callers cannot swap them for other
 * instances. The counts are independent properties, so nothing here keeps them equal to the
 * lengths of the matching lists.
 */
using System.Collections.Generic;
using System.IO;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class SolidWorksArchitectureSnapshot
    {
        public string Title { get; set; }

        public string Path { get; set; }

        public string DocumentType { get; set; }

        public string ActiveConfiguration { get; set; }

        public string MaterialName { get; set; }

        public int FeatureCount { get; set; }

        public int SketchCount { get; set; }

        public int DimensionCount { get; set; }

        public int BodyCount { get; set; }

        public int ComponentCount { get; set; }

        public int DrawingViewCount { get; set; }

        /// <summary>
        /// The constructor does not create this object, so it stays null until a caller assigns it,
        /// and readers must check for null.
        /// </summary>
        public SolidWorksMassPropertyInfo MassProperties { get; set; }

        public List<SolidWorksConfigurationInfo> Configurations { get; private set; }

        public List<SolidWorksCustomPropertyInfo> CustomProperties { get; private set; }

        public List<SolidWorksCustomPropertyInfo> ConfigurationCustomProperties { get; private set; }

        public List<SolidWorksFeatureNode> Features { get; private set; }

        public List<SolidWorksSketchInfo> Sketches { get; private set; }

        public List<SolidWorksDimensionInfo> Dimensions { get; private set; }

        public List<SolidWorksBodyInfo> Bodies { get; private set; }

        public List<SolidWorksComponentNode> Components { get; private set; }

        public List<SolidWorksDrawingViewNode> DrawingViews { get; private set; }

        /// <summary>
        /// Every list is created here, so each collection on a fresh snapshot is empty rather than
        /// null and filling code can call Add straight away.
        /// </summary>
        public SolidWorksArchitectureSnapshot()
        {
            Configurations = new List<SolidWorksConfigurationInfo>();
            CustomProperties = new List<SolidWorksCustomPropertyInfo>();
            ConfigurationCustomProperties = new List<SolidWorksCustomPropertyInfo>();
            Features = new List<SolidWorksFeatureNode>();
            Sketches = new List<SolidWorksSketchInfo>();
            Dimensions = new List<SolidWorksDimensionInfo>();
            Bodies = new List<SolidWorksBodyInfo>();
            Components = new List<SolidWorksComponentNode>();
            DrawingViews = new List<SolidWorksDrawingViewNode>();
        }
    }
}
