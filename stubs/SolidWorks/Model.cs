// Plain stand-in for SolidWorks and its interop assemblies: an in-memory application whose part documents hold a
// feature tree, sketches, a selection list and bodies made of plain faces and edges. No geometric kernel: bodies
// carry boxes, areas and volumes worked out from the sketches and feature arguments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public class SldWorksClass : SldWorks
    {
        private int partCount;

        public object ActiveDoc { get; private set; }
        public bool Visible { get; set; }
        public bool StartupProcessCompleted => true;

        public object NewPart() => ActiveDoc = new PartDocument("Part" + ++partCount);

        public void GetBuildNumbers2(out string baseVersion, out string currentVersion, out string hotFixes)
        {
            // Both version outputs get the fixed revision text and the hot fixes stay empty,
            // whereas SolidWorks reports its installed build.
            baseVersion = currentVersion = "stand-in " + RevisionNumber();
            hotFixes = string.Empty;
        }

        /// <summary>
        /// Gives the location of this assembly, not the path of a SolidWorks installation.
        /// </summary>
        public string GetExecutablePath() => typeof(SldWorksClass).Assembly.Location;
        /// <summary>
        /// Always 0 here, whereas SolidWorks reports the newest file version it can save.
        /// </summary>
        public int GetLatestSupportedFileVersion() => 0;
        /// <summary>
        /// Gives the calling process's own ID, because there is no separate SolidWorks process in
        /// this stub.
        /// </summary>
        public int GetProcessID() => System.Diagnostics.Process.GetCurrentProcess().Id;
        /// <summary>
        /// A fixed revision string, whereas SolidWorks reports the revision of the running release.
        /// </summary>
        public string RevisionNumber() => "0.0.0";
    }

    /// <summary>Vector helpers on double[3].</summary>
    internal static class V
    {
        internal static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        internal static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        internal static double[] Mul(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
        internal static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        internal static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        internal static double Len(double[] a) => Math.Sqrt(Dot(a, a));
        internal static double[] Norm(double[] a) => Len(a) < 1e-12 ? new double[] { 0, 0, 1 } : Mul(a, 1 / Len(a));
        internal static double Dist(double[] a, double[] b) => Len(Sub(a, b));

        internal static double[][] Box(IEnumerable<double[]> points)
        {
            var list = points.ToList();
            return new[]
            {
                Enumerable.Range(0, 3).Select(i => list.Min(p => p[i])).ToArray(),
                Enumerable.Range(0, 3).Select(i => list.Max(p => p[i])).ToArray()
            };
        }

        internal static IEnumerable<double[]> Corners(double[] min, double[] max)
        {
            for (int i = 0; i < 8; i++)
            {
                yield return new[] { (i & 1) == 0 ? min[0] : max[0], (i & 2) == 0 ? min[1] : max[1], (i & 4) == 0 ? min[2] : max[2] };
            }
        }
    }

    /// <summary>A placement: origin and unit axes; sketch coordinates map to model coordinates through it.</summary>
    internal sealed class Frame
    {
        internal double[] O, U, W, N;

        internal Frame(double[] o, double[] u, double[] w)
        {
            O = o;
            U = V.Norm(u);
            W = V.Norm(w);
            N = V.Norm(V.Cross(U, W));
        }

        internal double[] ToModel(double x, double y, double z = 0) => V.Add(O, V.Add(V.Mul(U, x), V.Add(V.Mul(W, y), V.Mul(N, z))));
        internal double[] ToModel(double[] p) => ToModel(p[0], p[1], p.Length > 2 ? p[2] : 0);
        internal Frame Offset(double d) => new Frame(V.Add(O, V.Mul(N, d)), U, W);

        /// <summary>A sketch frame on a plane through point with normal n, axes taken from the nearest default plane.</summary>
        internal static Frame OnPlane(double[] point, double[] n)
        {
            double[] a = n.Select(Math.Abs).ToArray();
            Frame basis = a[2] >= a[0] && a[2] >= a[1] ? Front : a[1] >= a[0] ? Top : Right;
            double[] origin = V.Mul(n, V.Dot(point, n));
            double[] u = V.Dot(basis.N, n) < 0 ? V.Mul(basis.U, -1) : basis.U;
            return new Frame(origin, u, V.Cross(n, u));
        }

        internal static readonly Frame Front = new Frame(new double[3], new double[] { 1, 0, 0 }, new double[] { 0, 1, 0 });
        internal static readonly Frame Top = new Frame(new double[3], new double[] { 1, 0, 0 }, new double[] { 0, 0, -1 });
        internal static readonly Frame Right = new Frame(new double[3], new double[] { 0, 0, -1 }, new double[] { 0, 1, 0 });
    }

    internal sealed class Selected
    {
        internal object Item;
        internal int Type;
        internal int Mark;
        internal string Name;
        internal string TypeName;
        internal double[] Point;
    }

    internal sealed class SelData : SelectData
    {
        public int Mark { get; set; }
    }

    internal sealed class Config : Configuration, ConfigurationManager
    {
        public string Name { get; set; } = "Default";
        public string Description { get; set; } = "Default";
        /// <summary>
        /// Never asks for a rebuild, because nothing here is ever rebuilt.
        /// </summary>
        public bool NeedsRebuild => false;
        public Configuration ActiveConfiguration => this;
        public Component2 GetRootComponent3(bool resolve) => null;
    }

    internal sealed class Props : CustomPropertyManager
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public int Get5(string name, bool useCached, out string value, out string resolvedValue, out bool wasResolved)
        {
            wasResolved = values.TryGetValue(name ?? string.Empty, out value);
            resolvedValue = value = value ?? string.Empty;
            return wasResolved ? 0 : 1;
        }

        public object GetNames() => values.Count == 0 ? null : values.Keys.Cast<object>().ToArray();
        public string GetType(string name) => values.ContainsKey(name ?? string.Empty) ? "Text" : string.Empty;
    }

    internal sealed class MassProps : MassProperty
    {
        internal MassProps(List<BodyImpl> bodies)
        {
            Volume = bodies.Sum(b => b.Volume);
            SurfaceArea = bodies.Sum(b => b.Area);
            // Mass uses a fixed density of 1000 per cubic unit and ignores the material, whereas
            // SolidWorks takes the density from the assigned material. The centre of mass is each
            // body's box centre weighted by its volume, not a true centroid.
            Mass = Volume * 1000;
            CenterOfMass = Enumerable.Range(0, 3).Select(i => Volume <= 0 ? 0 : bodies.Sum(b => b.Volume * (b.Min[i] + b.Max[i]) / 2) / Volume).ToArray();
        }

        public object CenterOfMass { get; }
        public double Mass { get; }
        public double Volume { get; }
        public double SurfaceArea { get; }
    }

    /// <summary>A part document: the document, its extension, selection manager, sketch manager and feature manager.</summary>
    internal sealed partial class PartDocument : ModelDoc2, PartDoc, ModelDocExtension, SelectionMgr
    {
        private readonly string title;
        private readonly Config config = new Config();
        private readonly Dictionary<string, Props> properties = new Dictionary<string, Props>();
        private readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        internal readonly List<Feat> Features = new List<Feat>();
        internal readonly List<BodyImpl> Bodies = new List<BodyImpl>();
        internal readonly List<Dim> Dimensions = new List<Dim>();
        internal readonly List<Selected> Selection = new List<Selected>();
        internal int NextId;

        internal PartDocument(string title)
        {
            this.title = title;
            AddFeature("Front Plane", "RefPlane").Plane = Frame.Front;
            AddFeature("Top Plane", "RefPlane").Plane = Frame.Top;
            AddFeature("Right Plane", "RefPlane").Plane = Frame.Right;
            AddFeature("Origin", "OriginProfileFeature");
        }

        internal string NextName(string prefix) => Next(counters, prefix);

        /// <summary>SolidWorks-style names: the prefix and a running number per prefix (Sketch1, Boss-Extrude2).</summary>
        internal static string Next(Dictionary<string, int> counters, string prefix) => prefix + (counters[prefix] = (counters.TryGetValue(prefix, out int n) ? n : 0) + 1);

        internal Feat AddFeature(string name, string type)
        {
            var feature = new Feat(this, name, type);
            Features.Add(feature);
            return feature;
        }

        internal IEnumerable<Feat> AllFeatures() => Features.SelectMany(f => new[] { f }.Concat(f.Subs));
        internal IEnumerable<FaceImpl> AllFaces() => Bodies.SelectMany(b => b.Faces);
        internal IEnumerable<EdgeImpl> AllEdges() => Bodies.SelectMany(b => b.Edges);
        internal IEnumerable<Selected> Marked(int mark) => Selection.Where(s => mark == -1 || s.Mark == mark);

        internal bool Select(object item, swSelectType_e type, string name, bool append, int mark, double[] point = null)
        {
            if (!append)
            {
                Selection.Clear();
            }

            Selection.RemoveAll(s => ReferenceEquals(s.Item, item));
            Selection.Add(new Selected { Item = item, Type = (int)type, Mark = mark, Name = name ?? string.Empty, TypeName = TypeNameOf(type), Point = point });
            return true;
        }

        private static string TypeNameOf(swSelectType_e type)
        {
            switch (type)
            {
                case swSelectType_e.swSelDATUMPLANES: return "PLANE";
                case swSelectType_e.swSelSKETCHES: return "SKETCH";
                case swSelectType_e.swSelSKETCHSEGS: return "SKETCHSEGMENT";
                case swSelectType_e.swSelEXTSKETCHSEGS: return "EXTSKETCHSEGMENT";
                case swSelectType_e.swSelBODYFEATURES: return "BODYFEATURE";
                case swSelectType_e.swSelSOLIDBODIES: return "SOLIDBODY";
                case swSelectType_e.swSelSURFACEBODIES: return "SURFACEBODY";
                case swSelectType_e.swSelDIMENSIONS: return "DIMENSION";
                default: return type.ToString().Substring(5).TrimEnd('S');
            }
        }

        // ModelDoc2
        public object FirstFeature() => Features.FirstOrDefault();
        public object SelectionManager => this;
        public ModelDocExtension Extension => this;
        public FeatureManager FeatureManager => this;
        public SketchManager SketchManager => this;
        public ConfigurationManager ConfigurationManager => config;
        public string MaterialIdName { get; set; } = string.Empty;
        /// <summary>
        /// The flag is ignored, and the whole selection list is cleared either way.
        /// </summary>
        public void ClearSelection2(bool all) => Selection.Clear();
        /// <summary>
        /// Rebuilds nothing and always reports success, whereas SolidWorks regenerates the model.
        /// </summary>
        public bool ForceRebuild3(bool topOnly) => true;
        public object GetConfigurationByName(string name) => string.Equals(name, config.Name, StringComparison.OrdinalIgnoreCase) ? config : null;
        public object GetConfigurationNames() => new object[] { config.Name };
        public object GetFirstAnnotation2() => Dimensions.FirstOrDefault();
        /// <summary>
        /// Always empty, even after SaveAs writes a file, whereas SolidWorks gives the path of a
        /// saved document.
        /// </summary>
        public string GetPathName() => string.Empty;
        public string GetTitle() => title;
        int ModelDoc2.GetType() => (int)swDocumentTypes_e.swDocPART;
        /// <summary>
        /// An empty body: nothing is redrawn.
        /// </summary>
        public void GraphicsRedraw2() { }
        /// <summary>
        /// An empty body: no relation is added, whereas SolidWorks applies the named relation to
        /// the selected sketch entities.
        /// </summary>
        public void SketchAddConstraints(string id) { }

        // PartDoc
        public object GetBodies2(int bodyType, bool visibleOnly)
        {
            // The visibleOnly flag is ignored. A request for sheet bodies gives null, because
            // every body here counts as solid.
            var bodies = Bodies.Where(b => bodyType == (int)swBodyType_e.swAllBodies || bodyType == (int)swBodyType_e.swSolidBody).Cast<object>().ToArray();
            return bodies.Length == 0 ? null : bodies;
        }

        public string GetMaterialPropertyName2(string configName, out string database)
        {
            database = string.Empty;
            return MaterialIdName;
        }

        // ModelDocExtension
        public object CreateMassProperty() => new MassProps(Bodies);

        public CustomPropertyManager get_CustomPropertyManager(string configName)
        {
            if (!properties.TryGetValue(configName ?? string.Empty, out Props props))
            {
                properties[configName ?? string.Empty] = props = new Props();
            }

            return props;
        }

        /// <summary>
        /// Only faces and edges get a reference, and any other object gives null, whereas
        /// SolidWorks issues persistent references for many more kinds of entity.
        /// </summary>
        public object GetPersistReference3(object dispatch) => dispatch is FaceImpl face ? Encoding.ASCII.GetBytes("F" + face.Id)
            : dispatch is EdgeImpl edge ? Encoding.ASCII.GetBytes("E" + edge.Id) : null;

        public object GetObjectByPersistReference3(object persistId, out int errorCode)
        {
            string key = persistId is byte[] bytes ? Encoding.ASCII.GetString(bytes) : string.Empty;
            object found = AllFaces().FirstOrDefault(f => "F" + f.Id == key) ?? (object)AllEdges().FirstOrDefault(e => "E" + e.Id == key);
            errorCode = found == null ? 1 : (int)swPersistReferencedObjectStates_e.swPersistReferencedObject_Ok;
            return found;
        }

        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            string extension = System.IO.Path.GetExtension(name ?? string.Empty).ToLowerInvariant();
            // Only STEP is written: any other extension fails with error 1. The version, options
            // and export data are ignored, whereas SolidWorks saves native files and many export
            // formats.
            if (extension != ".step" && extension != ".stp")
            {
                errors = 1;
                return false;
            }

            System.IO.File.WriteAllText(name, Step.Write(System.IO.Path.GetFileName(name), Bodies));
            return true;
        }

        /// <summary>
        /// The callout and selectOption arguments are ignored. Faces, edges and vertices are found
        /// only by coordinates, and only when the name is empty.
        /// </summary>
        public bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, Callout callout, int selectOption)
        {
            name = (name ?? string.Empty).Trim();
            var point = new[] { x, y, z };
            bool byPoint = name.Length == 0;
            switch ((type ?? string.Empty).ToUpperInvariant())
            {
                case "PLANE":
                    var plane = AllFeatures().FirstOrDefault(f => f.Type == "RefPlane" && (byPoint ? Math.Abs(V.Dot(V.Sub(point, f.Plane.O), f.Plane.N)) < 1e-6 : Named(f.Name, name)));
                    return plane != null && Select(plane, swSelectType_e.swSelDATUMPLANES, plane.Name, append, mark, point);
                case "SKETCH":
                    var sketch = AllFeatures().FirstOrDefault(f => f.Sketch != null && Named(f.Name, name));
                    return sketch != null && Select(sketch, swSelectType_e.swSelSKETCHES, sketch.Name, append, mark, point);
                case "BODYFEATURE":
                    var feature = AllFeatures().FirstOrDefault(f => f.Sketch == null && f.Type != "RefPlane" && Named(f.Name, name));
                    return feature != null && Select(feature, swSelectType_e.swSelBODYFEATURES, feature.Name, append, mark, point);
                case "SOLIDBODY":
                    var body = Bodies.FirstOrDefault(b => Named(b.Name, name));
                    return body != null && Select(body, swSelectType_e.swSelSOLIDBODIES, body.Name, append, mark, point);
                case "SKETCHSEGMENT":
                case "EXTSKETCHSEGMENT":
                    var segment = FindSegment(name);
                    return segment != null && Select(segment, type.ToUpperInvariant() == "SKETCHSEGMENT" ? swSelectType_e.swSelSKETCHSEGS : swSelectType_e.swSelEXTSKETCHSEGS, segment.FullName, append, mark, point);
                case "DIMENSION":
                    var dimension = Dimensions.FirstOrDefault(d => Named(d.FullName, name) || Named(d.Name, name));
                    return dimension != null && Select(dimension, swSelectType_e.swSelDIMENSIONS, dimension.FullName, append, mark, point);
                case "FACE":
                    var face = byPoint ? FaceAt(point, 1e-6) : null;
                    return face != null && Select(face, swSelectType_e.swSelFACES, string.Empty, append, mark, point);
                case "EDGE":
                    var edge = byPoint ? AllEdges().OrderBy(e => e.DistanceTo(point)).FirstOrDefault(e => e.DistanceTo(point) < 1e-6) : null;
                    return edge != null && Select(edge, swSelectType_e.swSelEDGES, string.Empty, append, mark, point);
                case "VERTEX":
                    var vertex = byPoint ? AllEdges().SelectMany(e => new[] { e.Start, e.End }).FirstOrDefault(v => v != null && V.Dist(v.P, point) < 1e-6) : null;
                    return vertex != null && Select(vertex, swSelectType_e.swSelVERTICES, string.Empty, append, mark, point);
                default:
                    return false;
            }
        }

        private static bool Named(string actual, string wanted) => string.Equals(actual, wanted, StringComparison.OrdinalIgnoreCase);

        private Seg FindSegment(string name)
        {
            string[] parts = name.Split('@');
            var sketches = AllFeatures().Where(f => f.Sketch != null && (parts.Length < 2 || Named(f.Name, parts[1]))).Select(f => f.Sketch)
                .OrderBy(s => s == activeSketch ? 0 : 1);
            return sketches.SelectMany(s => s.Segs).FirstOrDefault(s => Named(s.Name, parts[0]));
        }

        internal FaceImpl FaceAt(double[] point, double tolerance) => AllFaces()
            .Where(f => f.Normal != null && Math.Abs(V.Dot(V.Sub(point, f.Point), f.Normal)) <= tolerance && f.Contains(point, tolerance))
            .OrderBy(f => f.Area).FirstOrDefault();

        /// <summary>
        /// The option argument is ignored, and any type other than edges is handled as a face pick.
        /// </summary>
        public bool SelectByRay(double x, double y, double z, double dirX, double dirY, double dirZ, double radius, int type, bool append, int mark, int option)
        {
            double[] origin = { x, y, z }, direction = V.Norm(new[] { dirX, dirY, dirZ });
            if (type == (int)swSelectType_e.swSelEDGES)
            {
                var edge = AllEdges().Select(e => new { e, t = e.RayHit(origin, direction, radius) }).Where(h => h.t >= 0).OrderBy(h => h.t).FirstOrDefault();
                return edge != null && Select(edge.e, swSelectType_e.swSelEDGES, string.Empty, append, mark, V.Add(origin, V.Mul(direction, edge.t)));
            }

            var hit = AllFaces().Where(f => f.Normal != null && Math.Abs(V.Dot(direction, f.Normal)) > 1e-9)
                .Select(f => new { f, t = V.Dot(V.Sub(f.Point, origin), f.Normal) / V.Dot(direction, f.Normal) })
                .Where(h => h.t >= -radius && h.f.Contains(V.Add(origin, V.Mul(direction, h.t)), radius))
                .OrderBy(h => h.t).FirstOrDefault();
            return hit != null && Select(hit.f, swSelectType_e.swSelFACES, string.Empty, append, mark, V.Add(origin, V.Mul(direction, hit.t)));
        }

        // SelectionMgr
        public SelectData CreateSelectData() => new SelData();
        public int GetSelectedObjectCount2(int mark) => Marked(mark).Count();
        private Selected At(int index, int mark) => Marked(mark).ElementAtOrDefault(index - 1);
        public object GetSelectedObject6(int index, int mark) => At(index, mark)?.Item;
        public int GetSelectedObjectType3(int index, int mark) => At(index, mark)?.Type ?? 0;
        public object GetSelectedObjectsFace(int index, int mark) => At(index, mark)?.Item as FaceImpl;

        public bool GetSelectionSpecification(int index, out string selectByName, out string objectTypeName, out int selectType, out double x, out double y, out double z)
        {
            var selected = At(index, -1);
            selectByName = selected?.Name ?? string.Empty;
            objectTypeName = selected?.TypeName ?? string.Empty;
            selectType = selected?.Type ?? 0;
            double[] point = selected?.Point ?? new double[3];
            x = point[0];
            y = point[1];
            z = point[2];
            return selected != null;
        }
    }
}
