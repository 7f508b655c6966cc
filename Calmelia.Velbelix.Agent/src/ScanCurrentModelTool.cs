/*
 * Turns a read-only snapshot of the active SolidWorks document into a plain-text inventory for the
 * agent. Execute first parses the call's parameters into a ScanOptions, which throws
 * ArgumentException on bad input before the model is read. It then asks the controller for the
 * snapshot and passes both to FormatScan. FormatScan writes a settings line and the document
 * header, stops there for the summary level, and otherwise appends one section per selected
 * category in a fixed order. Each section helper caps its list at MaxItems and reports the
 * remainder through AddTruncatedLine, and the tree-shaped sections share one running counter
 * across all depths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calmelia.Velbelix.Agent
{
    internal sealed class ScanCurrentModelTool : SolidWorksTool
    {
        /// <summary>
        /// Used when maxItems is absent or not positive; see ScanOptions.From.
        /// </summary>
        private const int DefaultMaxItems = 50;
        /// <summary>
        /// Upper bound used both in the advertised schema and for clamping in ScanOptions.From, so
        /// a requested 1000 becomes 500.
        /// </summary>
        private const int MaximumMaxItems = 500;

        public override string Name
        {
            get { return "scan_current_model"; }
        }

        public override string Description
        {
            get { return "Scan the active SolidWorks document without modifying it. Use this before editing an existing model to get a compact inventory of document metadata, properties, mass, bodies, features, sketches, dimensions, components, and drawing views."; }
        }

        public override Dictionary<string, object> Parameters
        {
            get
            {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                // The defaults stated in these descriptions are applied by ScanOptions.From, so
                // keep the wording and that method in step when changing either.
                properties.Add("detailLevel", ToolSchema.StringEnum("Optional scan detail level. summary returns document counts, standard returns concise category inventories, and full also includes sketch segment details. Defaults to standard.", "summary", "standard", "full"));
                properties.Add("include", ToolSchema.Array("Optional category list to include. Use all, document, configurations, properties, mass, bodies, faces, features, sketches, dimensions, components, or drawingViews. faces is an alias for bodies because selectable face selectors are listed under bodies. Defaults to all categories for the selected detail level.", ToolSchema.StringEnum("Scan category.", "all", "document", "configurations", "properties", "mass", "bodies", "faces", "features", "sketches", "dimensions", "components", "drawingViews")));
                properties.Add("maxItems", ToolSchema.Integer("Optional maximum items to list per category. Defaults to 50 and is capped at 500.", 1, MaximumMaxItems));
                properties.Add("includeSketchSegments", ToolSchema.Boolean("Optional segment detail switch for sketches. Defaults to true only when detailLevel is full."));
                return ToolSchema.Object(properties);
            }
        }

        public ScanCurrentModelTool(ISolidWorksController controller)
            : base(controller)
        {
        }

        public override AgentResult Execute(Dictionary<string, object> parameters)
        {
            // Options are parsed before the controller is called, so an invalid detailLevel or
            // include value throws without reading the model.
            ScanOptions options = ScanOptions.From(parameters);
            return AgentResult.Continue(FormatScan(Controller.ReadCurrentArchitecture(), options));
        }

        private static string FormatScan(SolidWorksArchitectureSnapshot snapshot, ScanOptions options)
        {
            // A null snapshot yields a single explanatory line instead of throwing, so the agent
            // still gets a result.
            if (snapshot == null)
            {
                return "No SolidWorks architecture was returned.";
            }

            List<string> lines = new List<string>();
            lines.Add("SolidWorks model scan:");
            // Echoes the normalized options, so the reader sees what was actually applied; for
            // example, asking for "Sketches" and "faces" prints include=sketches,bodies.
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "Settings: detailLevel={0}, include={1}, maxItems={2}, includeSketchSegments={3}",
                options.DetailLevel,
                options.IncludeAll ? "all" : string.Join(",", options.Categories.ToArray()),
                options.MaxItems,
                options.IncludeSketchSegments));
            // The header lines do not depend on the include filter, so include=document alone
            // yields just the settings line and these lines.
            AddDocumentLines(lines, snapshot);

            // The summary level ends here, so include and includeSketchSegments change nothing in
            // its output beyond the settings line.
            if (options.IsSummary)
            {
                return string.Join(Environment.NewLine, lines.ToArray());
            }

            // Sections come out in this fixed order whatever the order of the include list; each
            // helper adds nothing when its collection is empty, and the mass section adds nothing
            // when its data is null.
            if (options.ShouldInclude("configurations"))
            {
                AddConfigurationLines(lines, snapshot.Configurations, options.MaxItems);
            }

            if (options.ShouldInclude("properties"))
            {
                AddPropertyLines(lines, snapshot, options.MaxItems);
            }

            if (options.ShouldInclude("mass"))
            {
                AddMassLines(lines, snapshot.MassProperties);
            }

            if (options.ShouldInclude("bodies"))
            {
                AddBodyLines(lines, snapshot.Bodies, options.MaxItems);
            }

            if (options.ShouldInclude("features"))
            {
                AddFeatureLines(lines, snapshot.Features, options.MaxItems);
            }

            if (options.ShouldInclude("sketches"))
            {
                AddSketchLines(lines, snapshot.Sketches, options.MaxItems, options.IncludeSketchSegments);
            }

            if (options.ShouldInclude("dimensions"))
            {
                AddDimensionLines(lines, snapshot.Dimensions, options.MaxItems);
            }

            if (options.ShouldInclude("components"))
            {
                AddComponentLines(lines, snapshot.Components, options.MaxItems);
            }

            if (options.ShouldInclude("drawingViews"))
            {
                AddDrawingViewLines(lines, snapshot.DrawingViews, options.MaxItems);
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Text fields pass through EmptyToDash, so a missing title, path or material shows as "-".
        /// The counts come straight from the snapshot, not from the lengths of the listed
        /// collections.
        /// </summary>
        private static void AddDocumentLines(IList<string> lines, SolidWorksArchitectureSnapshot snapshot)
        {
            lines.Add("Document: " + EmptyToDash(snapshot.Title) + " [" + EmptyToDash(snapshot.DocumentType) + "]");
            lines.Add("Path: " + EmptyToDash(snapshot.Path));
            lines.Add("Active configuration: " + EmptyToDash(snapshot.ActiveConfiguration));
            lines.Add("Material: " + EmptyToDash(snapshot.MaterialName));
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "Counts: features={0}, sketches={1}, dimensions={2}, bodies={3}, components={4}, drawingViews={5}",
                snapshot.FeatureCount,
                snapshot.SketchCount,
                snapshot.DimensionCount,
                snapshot.BodyCount,
                snapshot.ComponentCount,
                snapshot.DrawingViewCount));
        }

        private static void AddConfigurationLines(IList<string> lines, IList<SolidWorksConfigurationInfo> configurations, int maxItems)
        {
            if (configurations.Count == 0)
            {
                return;
            }

            lines.Add("Configurations:");
            // Lists the first maxItems entries in snapshot order; for example, 3 configurations
            // with maxItems 2 lists two and then adds "... 1 more not shown".
            int listed = Math.Min(configurations.Count, maxItems);
            for (int index = 0; index < listed; index++)
            {
                SolidWorksConfigurationInfo configuration = configurations[index];
                lines.Add("  - " + EmptyToDash(configuration.Name) +
                          (configuration.IsActive ? " | active" : string.Empty) +
                          (configuration.NeedsRebuild ? " | needs rebuild" : string.Empty));
            }

            AddTruncatedLine(lines, configurations.Count, listed);
        }

        private static void AddPropertyLines(IList<string> lines, SolidWorksArchitectureSnapshot snapshot, int maxItems)
        {
            // The total spans both scopes, so the truncation line counts properties dropped from
            // either list.
            int total = snapshot.CustomProperties.Count + snapshot.ConfigurationCustomProperties.Count;
            if (total == 0)
            {
                return;
            }

            lines.Add("Custom properties:");
            int listed = 0;
            // Both calls share the listed counter, so document-level properties are listed first
            // and use up the cap. With 40 document and 30 configuration properties and maxItems
            // 50, only 10 configuration properties appear and 20 are reported as not shown.
            AddPropertyScopeLines(lines, snapshot.CustomProperties, maxItems, ref listed);
            AddPropertyScopeLines(lines, snapshot.ConfigurationCustomProperties, maxItems, ref listed);
            AddTruncatedLine(lines, total, listed);
        }

        private static void AddPropertyScopeLines(IList<string> lines, IList<SolidWorksCustomPropertyInfo> properties, int maxItems, ref int listed)
        {
            for (int index = 0; index < properties.Count; index++)
            {
                // Stops once the shared counter reaches maxItems, which can happen before this
                // scope's first entry.
                if (listed >= maxItems)
                {
                    break;
                }

                SolidWorksCustomPropertyInfo property = properties[index];
                // Shows the resolved value when it has non-whitespace text and falls back to the
                // raw value otherwise; when both are blank it shows "-".
                lines.Add("  - " + EmptyToDash(property.Scope) + "." + EmptyToDash(property.Name) + " = " + EmptyToDash(string.IsNullOrWhiteSpace(property.ResolvedValue) ? property.RawValue : property.ResolvedValue));
                listed++;
            }
        }

        private static void AddMassLines(IList<string> lines, SolidWorksMassPropertyInfo mass)
        {
            if (mass == null)
            {
                return;
            }

            lines.Add("Mass properties:");
            // Up to six decimals with trailing zeros dropped, in the invariant culture so the
            // separator is always a period; for example, 1.5 kg prints as 1.5.
            lines.Add(string.Format(CultureInfo.InvariantCulture, "  Mass kg: {0:0.######}", mass.MassKilograms));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "  Volume m^3: {0:0.######}", mass.VolumeCubicMeters));
            lines.Add(string.Format(CultureInfo.InvariantCulture, "  Surface area m^2: {0:0.######}", mass.SurfaceAreaSquareMeters));
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "  Center of mass m: ({0:0.######}, {1:0.######}, {2:0.######})",
                mass.CenterOfMassXMeters,
                mass.CenterOfMassYMeters,
                mass.CenterOfMassZMeters));
        }

        private static void AddBodyLines(IList<string> lines, IList<SolidWorksBodyInfo> bodies, int maxItems)
        {
            if (bodies.Count == 0)
            {
                return;
            }

            lines.Add("Bodies:");
            // The body cap and the per-body face and edge caps are applied separately, so each
            // listed body can add up to 2 × maxItems selector lines after its own summary line.
            int listed = Math.Min(bodies.Count, maxItems);
            for (int index = 0; index < listed; index++)
            {
                SolidWorksBodyInfo body = bodies[index];
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "  - {0} | type={1} | visible={2} | faces={3} | mass kg={4:0.######} | volume m^3={5:0.######}",
                    EmptyToDash(body.Name),
                    body.Type,
                    body.Visible,
                    body.FaceCount,
                    body.MassKilograms,
                    body.VolumeCubicMeters));
                // Faces are listed before edges under each body, directly after that body's
                // summary line.
                AddBodyFaceLines(lines, body, maxItems);
                AddBodyEdgeLines(lines, body, maxItems);
            }

            AddTruncatedLine(lines, bodies.Count, listed);
        }

        private static void AddBodyFaceLines(IList<string> lines, SolidWorksBodyInfo body, int maxItems)
        {
            if (body == null || body.Faces.Count == 0)
            {
                return;
            }

            // The "(truncated)" marker compares the body's reported FaceCount with the number
            // listed, not the length of the Faces list, and faces get no separate "more not shown"
            // line.
            int listed = Math.Min(body.Faces.Count, maxItems);
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "    selectable faces: {0}{1}",
                listed,
                body.FaceCount > listed ? " (truncated)" : string.Empty));

            for (int index = 0; index < listed; index++)
            {
                SolidWorksFaceInfo face = body.Faces[index];
                // Areas, lengths and coordinates here are in millimeters with up to three
                // decimals, unlike the meter-based mass lines.
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "    - {0} | index={1} | faceId={2} | feature={3} | area mm^2={4:0.###} | center mm=({5:0.###}, {6:0.###}, {7:0.###}) | size mm=({8:0.###}, {9:0.###}, {10:0.###})",
                    EmptyToDash(face.Selector),
                    face.Index,
                    face.FaceId,
                    EmptyToDash(face.FeatureName),
                    face.AreaSquareMillimeters,
                    face.CenterXMillimeters,
                    face.CenterYMillimeters,
                    face.CenterZMillimeters,
                    face.SizeXMillimeters,
                    face.SizeYMillimeters,
                    face.SizeZMillimeters));
            }
        }

        private static void AddBodyEdgeLines(IList<string> lines, SolidWorksBodyInfo body, int maxItems)
        {
            if (body == null || body.Edges.Count == 0)
            {
                return;
            }

            // Same capping and marker rule as for faces, using the reported EdgeCount.
            int listed = Math.Min(body.Edges.Count, maxItems);
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "    selectable edges: {0}{1}",
                listed,
                body.EdgeCount > listed ? " (truncated)" : string.Empty));

            for (int index = 0; index < listed; index++)
            {
                SolidWorksEdgeInfo edge = body.Edges[index];
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "    - {0} | index={1} | length mm={2:0.###} | center mm=({3:0.###}, {4:0.###}, {5:0.###}) | size mm=({6:0.###}, {7:0.###}, {8:0.###})",
                    EmptyToDash(edge.Selector),
                    edge.Index,
                    edge.LengthMillimeters,
                    edge.CenterXMillimeters,
                    edge.CenterYMillimeters,
                    edge.CenterZMillimeters,
                    edge.SizeXMillimeters,
                    edge.SizeYMillimeters,
                    edge.SizeZMillimeters));
            }
        }

        private static void AddFeatureLines(IList<string> lines, IList<SolidWorksFeatureNode> features, int maxItems)
        {
            if (features.Count == 0)
            {
                return;
            }

            lines.Add("Features:");
            int listed = 0;
            // Depth 1 gives a two-space indent, so top-level features line up with the entries of
            // the flat lists.
            AddFeatureLinesRecursive(lines, features, 1, maxItems, ref listed);
            // The total counts every node in the tree, not only the top level, so it matches the
            // counter that the recursive walk advances.
            AddTruncatedLine(lines, CountFeatures(features), listed);
        }

        /// <summary>
        /// Walks the tree depth-first and writes each parent before its sub-features. The ref
        /// counter is shared across all depths, so maxItems caps the whole tree: for top-level A
        /// with children B and C, followed by D, maxItems 3 lists A, B and C and counts D as not
        /// shown.
        /// </summary>
        private static void AddFeatureLinesRecursive(IList<string> lines, IList<SolidWorksFeatureNode> features, int depth, int maxItems, ref int listed)
        {
            for (int index = 0; index < features.Count; index++)
            {
                if (listed >= maxItems)
                {
                    break;
                }

                SolidWorksFeatureNode feature = features[index];
                lines.Add(string.Format("{0}- {1} [{2}]{3}", Indent(depth), EmptyToDash(feature.Name), EmptyToDash(feature.TypeName), feature.IsSuppressed ? " | suppressed" : string.Empty));
                listed++;
                // Recursing after the increment keeps pre-order. When the cap is reached inside a
                // child, the check at the top of each loop ends every enclosing loop as well.
                AddFeatureLinesRecursive(lines, feature.SubFeatures, depth + 1, maxItems, ref listed);
            }
        }

        private static void AddSketchLines(IList<string> lines, IList<SolidWorksSketchInfo> sketches, int maxItems, bool includeSketchSegments)
        {
            if (sketches.Count == 0)
            {
                return;
            }

            lines.Add("Sketches:");
            // Each sketch's segment lines are written directly under it, and each sketch's
            // segments are capped separately by maxItems.
            int listed = Math.Min(sketches.Count, maxItems);
            for (int index = 0; index < listed; index++)
            {
                SolidWorksSketchInfo sketch = sketches[index];
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  - {0} [{1}] | segments={2} | points={3}", EmptyToDash(sketch.FeatureName), EmptyToDash(sketch.FeatureTypeName), sketch.SegmentCount, sketch.PointCount));
                // Starts as true only for the full level; an explicit includeSketchSegments value
                // overrides that.
                if (includeSketchSegments)
                {
                    AddSketchSegmentLines(lines, sketch, maxItems);
                }
            }

            AddTruncatedLine(lines, sketches.Count, listed);
        }

        private static void AddSketchSegmentLines(IList<string> lines, SolidWorksSketchInfo sketch, int maxItems)
        {
            // Unlike faces and edges, the marker here compares against the Segments list itself.
            // The header line is written even when a sketch has no segments, and then shows 0.
            int listed = Math.Min(sketch.Segments.Count, maxItems);
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "    Sketch segments listed: {0}{1}",
                listed,
                sketch.Segments.Count > listed ? " (truncated)" : string.Empty));
            for (int index = 0; index < listed; index++)
            {
                SolidWorksSketchSegmentInfo segment = sketch.Segments[index];
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "    - {0} | type={1} | length mm={2:0.###}{3}",
                    EmptyToDash(segment.Name),
                    segment.Type,
                    segment.LengthMillimeters,
                    segment.ConstructionGeometry ? " | construction" : string.Empty));
            }
        }

        private static void AddDimensionLines(IList<string> lines, IList<SolidWorksDimensionInfo> dimensions, int maxItems)
        {
            if (dimensions.Count == 0)
            {
                return;
            }

            lines.Add("Dimensions:");
            int listed = Math.Min(dimensions.Count, maxItems);
            for (int index = 0; index < listed; index++)
            {
                SolidWorksDimensionInfo dimension = dimensions[index];
                // The label uses DisplayName and falls back to Name when the display name is
                // blank; the value is printed in millimeters with up to three decimals.
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  - {0} | full={1} | mm={2:0.###}", EmptyToDash(string.IsNullOrWhiteSpace(dimension.DisplayName) ? dimension.Name : dimension.DisplayName), EmptyToDash(dimension.FullName), dimension.ValueMillimeters));
            }

            AddTruncatedLine(lines, dimensions.Count, listed);
        }

        private static void AddComponentLines(IList<string> lines, IList<SolidWorksComponentNode> components, int maxItems)
        {
            if (components.Count == 0)
            {
                return;
            }

            lines.Add("Components:");
            int listed = 0;
            // Components use the same shared-counter depth-first walk as features, and
            // CountComponents supplies the full tree size for the truncation line.
            AddComponentLinesRecursive(lines, components, 1, maxItems, ref listed);
            AddTruncatedLine(lines, CountComponents(components), listed);
        }

        private static void AddComponentLinesRecursive(IList<string> lines, IList<SolidWorksComponentNode> components, int depth, int maxItems, ref int listed)
        {
            for (int index = 0; index < components.Count; index++)
            {
                if (listed >= maxItems)
                {
                    break;
                }

                SolidWorksComponentNode component = components[index];
                lines.Add(string.Format("{0}- {1} | config={2} | path={3}{4}{5}", Indent(depth), EmptyToDash(component.Name), EmptyToDash(component.ReferencedConfiguration), EmptyToDash(component.Path), component.IsSuppressed ? " | suppressed" : string.Empty, component.IsHidden ? " | hidden" : string.Empty));
                listed++;
                // Children are indented two more spaces per level than their parent.
                AddComponentLinesRecursive(lines, component.Children, depth + 1, maxItems, ref listed);
            }
        }

        private static void AddDrawingViewLines(IList<string> lines, IList<SolidWorksDrawingViewNode> views, int maxItems)
        {
            if (views.Count == 0)
            {
                return;
            }

            lines.Add("Drawing views:");
            int listed = Math.Min(views.Count, maxItems);
            for (int index = 0; index < listed; index++)
            {
                SolidWorksDrawingViewNode view = views[index];
                // The referenced document is shown by its path when one is present, otherwise by
                // its title.
                lines.Add("  - " + EmptyToDash(view.Name) + " | config=" + EmptyToDash(view.ReferencedConfiguration) + " | referenced=" + EmptyToDash(string.IsNullOrWhiteSpace(view.ReferencedDocumentPath) ? view.ReferencedDocumentTitle : view.ReferencedDocumentPath));
            }

            AddTruncatedLine(lines, views.Count, listed);
        }

        /// <summary>
        /// Counts every node at every depth recursively; for example, two top-level features, one
        /// of them with three sub-features, give 5.
        /// </summary>
        private static int CountFeatures(IList<SolidWorksFeatureNode> features)
        {
            int count = 0;
            for (int index = 0; index < features.Count; index++)
            {
                count++;
                count += CountFeatures(features[index].SubFeatures);
            }

            return count;
        }

        private static int CountComponents(IList<SolidWorksComponentNode> components)
        {
            int count = 0;
            for (int index = 0; index < components.Count; index++)
            {
                count++;
                count += CountComponents(components[index].Children);
            }

            return count;
        }

        /// <summary>
        /// Writes the remainder only when something was left out; for example, total 120 and listed
        /// 50 gives "... 70 more not shown".
        /// </summary>
        private static void AddTruncatedLine(IList<string> lines, int total, int listed)
        {
            if (total > listed)
            {
                lines.Add(string.Format(CultureInfo.InvariantCulture, "  ... {0} more not shown", total - listed));
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only values become "-", so pipe-separated fields are never
        /// left blank.
        /// </summary>
        private static string EmptyToDash(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// Two spaces per depth level.
        /// </summary>
        private static string Indent(int depth)
        {
            return new string(' ', depth * 2);
        }

        /// <summary>
        /// Holds the validated, normalized form of the tool's parameters. Only From creates
        /// instances, and the private setters keep the options fixed after parsing.
        /// </summary>
        private sealed class ScanOptions
        {
            /// <summary>
            /// Membership here is case-insensitive, but entries stored in Categories must match the
            /// exact spellings that FormatScan passes to ShouldInclude. "all" and the face aliases
            /// are handled before this lookup, so they are not listed.
            /// </summary>
            private static readonly HashSet<string> ValidCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "document",
                "configurations",
                "properties",
                "mass",
                "bodies",
                "features",
                "sketches",
                "dimensions",
                "components",
                "drawingViews"
            };

            public string DetailLevel { get; private set; }
            public int MaxItems { get; private set; }
            public bool IncludeSketchSegments { get; private set; }
            public bool IncludeAll { get; private set; }
            public bool IsSummary
            {
                get { return string.Equals(DetailLevel, "summary", StringComparison.OrdinalIgnoreCase); }
            }

            public List<string> Categories { get; private set; }

            private ScanOptions()
            {
                Categories = new List<string>();
            }

            public static ScanOptions From(Dictionary<string, object> parameters)
            {
                // Trimmed and lowercased before the check, so " Full " is accepted as full; any
                // other word throws.
                string detailLevel = ToolParameterReader.GetString(parameters, "detailLevel", "standard").Trim().ToLowerInvariant();
                if (detailLevel != "summary" && detailLevel != "standard" && detailLevel != "full")
                {
                    throw new ArgumentException("detailLevel must be summary, standard, or full.");
                }

                // Zero or negative values fall back to 50 instead of failing, and values above 500
                // are clamped, so 0 gives 50 and 1000 gives 500.
                int maxItems = ToolParameterReader.GetInteger(parameters, "maxItems", DefaultMaxItems);
                if (maxItems <= 0)
                {
                    maxItems = DefaultMaxItems;
                }

                maxItems = Math.Min(maxItems, MaximumMaxItems);
                // A key that is present with a null value counts as not specified, so the
                // level-based default applies.
                bool includeSketchSegmentsSpecified = parameters != null && parameters.ContainsKey("includeSketchSegments") && parameters["includeSketchSegments"] != null;
                ScanOptions options = new ScanOptions
                {
                    DetailLevel = detailLevel,
                    MaxItems = maxItems
                };
                // An explicit flag wins; otherwise segments are on only for full. For example,
                // standard with includeSketchSegments=true lists segments, while full with false
                // hides them.
                options.IncludeSketchSegments = includeSketchSegmentsSpecified
                    ? ToolParameterReader.GetBoolean(parameters, "includeSketchSegments", false)
                    : detailLevel == "full";
                options.ReadCategories(parameters);
                return options;
            }

            public bool ShouldInclude(string category)
            {
                // Uses a case-sensitive List lookup, which is why NormalizeCategory must return
                // the exact spellings used by FormatScan.
                return IncludeAll || Categories.Contains(category);
            }

            private void ReadCategories(Dictionary<string, object> parameters)
            {
                // Only an object[] value is read as a filter. A missing key, a null value or a
                // value of another type leaves filter null and selects all categories.
                object[] filter = parameters == null || !parameters.ContainsKey("include") ? null : parameters["include"] as object[];
                if (filter == null || filter.Length == 0)
                {
                    IncludeAll = true;
                    return;
                }

                for (int index = 0; index < filter.Length; index++)
                {
                    // Each entry is converted to text, and blank entries throw instead of being
                    // skipped.
                    string raw = Convert.ToString(filter[index], CultureInfo.InvariantCulture);
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        throw new ArgumentException("include values must be non-empty strings.");
                    }

                    raw = raw.Trim();
                    // "all" anywhere in the list wins: it clears the categories gathered so far
                    // and returns at once, so entries after it are not validated.
                    if (string.Equals(raw, "all", StringComparison.OrdinalIgnoreCase))
                    {
                        IncludeAll = true;
                        Categories.Clear();
                        return;
                    }

                    string normalized = NormalizeCategory(raw);
                    if (!ValidCategories.Contains(normalized))
                    {
                        throw new ArgumentException("include contains an unsupported category: " + raw + ".");
                    }

                    // Duplicates, including different spellings that normalize to the same
                    // category such as faces and bodies, are stored once in first-seen order.
                    if (!Categories.Contains(normalized))
                    {
                        Categories.Add(normalized);
                    }
                }

                // Reached only when every entry named a specific valid category.
                IncludeAll = false;
            }

            private static string NormalizeCategory(string category)
            {
                // drawingViews is the only mixed-case category, so it is matched ignoring case and
                // returned with its exact casing; plain lowercasing would give a form that
                // ShouldInclude never matches.
                if (string.Equals(category, "drawingViews", StringComparison.OrdinalIgnoreCase))
                {
                    return "drawingViews";
                }

                // Both face and faces map to bodies because face selectors are printed by the body
                // section.
                if (string.Equals(category, "faces", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(category, "face", StringComparison.OrdinalIgnoreCase))
                {
                    return "bodies";
                }

                // All other names are lowercased to match the lowercase literals in FormatScan.
                // Unknown names pass through unchanged and are then rejected by ReadCategories.
                return category.ToLowerInvariant();
            }
        }
    }
}
