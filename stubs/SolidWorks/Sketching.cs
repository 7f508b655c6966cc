// Plain stand-in for SolidWorks and its interop assemblies: sketches, sketch segments, sketch text and
// dimensions, and the sketch manager calls that add them to the active sketch.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    internal sealed class SketchImpl : Sketch
    {
        internal readonly PartDocument Doc;
        internal readonly Feat Feature;
        internal readonly Frame Frame;
        internal readonly List<Seg> Segs = new List<Seg>();
        internal readonly List<TextItem> Texts = new List<TextItem>();
        private readonly Dictionary<string, int> counters = new Dictionary<string, int>();

        internal SketchImpl(PartDocument doc, Feat feature, Frame frame)
        {
            Doc = doc;
            Feature = feature;
            Frame = frame;
        }

        internal string NextName(string prefix) => PartDocument.Next(counters, prefix);
        public object GetSketchSegments() => Segs.Cast<object>().ToArray();

        /// <summary>
        /// Returns one coordinate array for each distinct end or vertex, rather than the
        /// SketchPoint objects that SolidWorks returns.
        /// </summary>
        public object GetSketchPoints2() => Segs.SelectMany(s => s.Kind == 3 ? new[] { s.P[0], s.P[s.P.Length - 1] } : s.P)
            .GroupBy(p => string.Join(",", p.Select(c => Math.Round(c, 9)))).Select(g => (object)g.First().ToArray()).ToArray();

        /// <summary>The closed area bounded by the sketch's non-construction segments, worked out on their sampled outlines.</summary>
        internal Profile Profile(Seg exclude = null)
        {
            var sides = Segs.Where(s => !s.ConstructionGeometry && s != exclude).ToList();
            var loops = sides.Where(s => s.Closed).Select(s => s.Sample()).ToList();
            var open = sides.Where(s => !s.Closed).Select(s => s.Sample()).ToList();
            while (open.Count > 0)
            {
                var loop = open[0];
                open.RemoveAt(0);
                for (bool grown = true; grown && V.Dist(loop[0], loop[loop.Count - 1]) > 1e-7;)
                {
                    var next = open.FirstOrDefault(o => V.Dist(o[0], loop[loop.Count - 1]) < 1e-7 || V.Dist(o[o.Count - 1], loop[loop.Count - 1]) < 1e-7);
                    grown = next != null;
                    if (grown)
                    {
                        open.Remove(next);
                        loop.AddRange((V.Dist(next[0], loop[loop.Count - 1]) < 1e-7 ? next : Enumerable.Reverse(next)).Skip(1));
                    }
                }

                if (V.Dist(loop[0], loop[loop.Count - 1]) <= 1e-7)
                {
                    loops.Add(loop);
                }
            }

            var profile = new Profile { Sides = sides, Perimeter = sides.Sum(s => s.GetLength()) };
            var all = sides.SelectMany(s => s.Sample()).ToList();
            if (all.Count > 0)
            {
                var box = V.Box(all);
                profile.Min = box[0];
                profile.Max = box[1];
            }

            var areas = loops.Select(l => new { box = V.Box(l), area = Math.Abs(Enumerable.Range(0, l.Count - 1).Sum(i => l[i][0] * l[i + 1][1] - l[i + 1][0] * l[i][1])) / 2 })
                .OrderByDescending(a => a.area).ToList();
            foreach (var a in areas)
            {
                bool hole = a != areas[0] && Enumerable.Range(0, 2).All(i => a.box[0][i] >= areas[0].box[0][i] - 1e-9 && a.box[1][i] <= areas[0].box[1][i] + 1e-9);
                profile.Area += hole ? -a.area : a.area;
            }

            return profile;
        }
    }

    internal sealed class Profile
    {
        internal double Area, Perimeter;
        internal double[] Min, Max;
        internal List<Seg> Sides;
        internal double[] Center => new[] { (Min[0] + Max[0]) / 2, (Min[1] + Max[1]) / 2, (Min[2] + Max[2]) / 2 };
    }

    /// <summary>A sketch segment in sketch coordinates: line (a, b), arc (center, start, end), ellipse (center, major, minor) or spline points.</summary>
    internal sealed class Seg : SketchSegment
    {
        internal readonly SketchImpl Sketch;
        internal readonly int Kind;
        internal double[][] P;
        internal int Dir = 1;
        internal bool Closed;
        internal string Name;

        internal Seg(SketchImpl sketch, int kind, double[][] points, bool closed = false)
        {
            Sketch = sketch;
            Kind = kind;
            P = points;
            Closed = closed;
            Name = sketch.NextName(kind == 0 ? "Line" : kind == 1 ? "Arc" : kind == 2 ? "Ellipse" : "Spline");
        }

        internal string FullName => Name + "@" + Sketch.Feature.Name;
        internal double Radius => V.Dist(P[0], P[1]);
        public bool ConstructionGeometry { get; set; }
        public string GetName() => Name;
        int SketchSegment.GetType() => Kind;
        public bool Select2(bool append, int mark) => Sketch.Doc.Select(this, swSelectType_e.swSelSKETCHSEGS, FullName, append, mark);
        public bool SelectByMark(bool append, int mark) => Select2(append, mark);

        public double GetLength() => Kind == 1 ? Radius * Math.Abs(Sweep()) : Enumerable.Range(0, Sample().Count - 1).Sum(i => V.Dist(Sample()[i], Sample()[i + 1]));

        private double Sweep()
        {
            if (Closed)
            {
                return 2 * Math.PI;
            }

            double a0 = Math.Atan2(P[1][1] - P[0][1], P[1][0] - P[0][0]), a1 = Math.Atan2(P[2][1] - P[0][1], P[2][0] - P[0][0]);
            double ccw = ((a1 - a0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
            return Dir >= 0 ? ccw : ccw - 2 * Math.PI;
        }

        /// <summary>The outline as points, 48 steps on curves.</summary>
        internal List<double[]> Sample()
        {
            switch (Kind)
            {
                case 1:
                    double a0 = Math.Atan2(P[1][1] - P[0][1], P[1][0] - P[0][0]), sweep = Sweep(), r = Radius;
                    return Enumerable.Range(0, 49).Select(i => V.Add(P[0], new[] { r * Math.Cos(a0 + sweep * i / 48), r * Math.Sin(a0 + sweep * i / 48), 0 })).ToList();
                case 2:
                    return Enumerable.Range(0, 49).Select(i => V.Add(P[0], V.Add(V.Mul(V.Sub(P[1], P[0]), Math.Cos(2 * Math.PI * i / 48)), V.Mul(V.Sub(P[2], P[0]), Math.Sin(2 * Math.PI * i / 48))))).ToList();
                default:
                    return P.ToList();
            }
        }

        internal Seg Copy(Func<double[], double[]> map, bool mirrored = false)
        {
            var copy = new Seg(Sketch, Kind, P.Select(map).ToArray(), Closed) { Dir = mirrored ? -Dir : Dir, ConstructionGeometry = ConstructionGeometry };
            Sketch.Segs.Add(copy);
            return copy;
        }
    }

    internal sealed class Fmt : TextFormat
    {
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public double CharHeight { get; set; } = 0.005;
        public double Escapement { get; set; }
        public string TypeFaceName { get; set; } = "Century Gothic";
        internal Fmt Copy() => (Fmt)MemberwiseClone();
    }

    internal sealed class TextItem : SketchText
    {
        internal string Text;
        internal double[] Position;
        private Fmt format = new Fmt();
        public TextFormat IGetTextFormat() => format.Copy();

        /// <summary>
        /// The useDoc flag is ignored. A format is copied in only when it is this stub's own type;
        /// any other format leaves the old format in place and the call returns false.
        /// </summary>
        public bool ISetTextFormat(bool useDoc, TextFormat textFormat)
        {
            format = (textFormat as Fmt)?.Copy() ?? format;
            return textFormat is Fmt;
        }
    }

    /// <summary>A sketch dimension; setting SystemValue drives a line's length or a circle's size.</summary>
    internal sealed class Dim : DisplayDimension, Dimension, Annotation
    {
        internal Seg Target;
        internal int Kind;
        internal double Value;

        public string Name { get; set; }
        public string FullName => Name + "@" + Target.Sketch.Feature.Name;
        public Dimension GetDimension() => this;
        public Dimension GetDimension2(int index) => this;
        public string GetNameForSelection() => FullName;
        int Dimension.GetType() => Kind == 0 ? 2 : Kind == 1 ? 4 : 3;
        int Annotation.GetType() => (int)swAnnotationType_e.swDisplayDimension;
        public object GetSpecificAnnotation() => this;
        public object GetNext3() => Target.Sketch.Doc.Dimensions.SkipWhile(d => d != this).Skip(1).FirstOrDefault();

        /// <summary>
        /// Only lines and circles or arcs follow a new value. The rest of the sketch is not
        /// re-solved as it is in SolidWorks: other segments only move where an end coincides with
        /// the moved line end.
        /// </summary>
        public double SystemValue
        {
            get => Value;
            set
            {
                Value = value;
                if (Target.Kind == 0 && Kind == 0 && Target.GetLength() > 0)
                {
                    // The moved end takes the segment ends that met it along, so closed outlines stay closed.
                    double[] from = Target.P[1], to = V.Add(Target.P[0], V.Mul(V.Norm(V.Sub(Target.P[1], Target.P[0])), value));
                    Target.Sketch.Segs.ForEach(s => s.P = s.P.Select(p => V.Dist(p, from) < 1e-9 ? to : p).ToArray());
                }
                else if (Target.Kind == 1 && Target.Radius > 0)
                {
                    double scale = (Kind == 1 ? value : value / 2) / Target.Radius;
                    Target.P = Target.P.Select((p, i) => i == 0 ? p : V.Add(Target.P[0], V.Mul(V.Sub(p, Target.P[0]), scale))).ToArray();
                }
            }
        }
    }

    internal sealed partial class PartDocument : SketchManager
    {
        private SketchImpl activeSketch;

        public Sketch ActiveSketch => activeSketch;
        /// <summary>
        /// AddToDB, AutoSolve and DisplayWhenAdded are stored but change nothing, whereas in
        /// SolidWorks they affect snapping, solving and display. Segments are always added exactly
        /// as given.
        /// </summary>
        public bool AddToDB { get; set; }
        public bool AutoSolve { get; set; } = true;
        public bool DisplayWhenAdded { get; set; } = true;

        /// <summary>Leaves the active sketch, or opens the selected sketch, or starts a new sketch on the selected plane or planar face.</summary>
        public void InsertSketch(bool updateEditRebuild)
        {
            object target = Selection.FirstOrDefault()?.Item;
            Frame frame = (target as Feat)?.Plane ?? (target is FaceImpl face && face.Normal != null ? Frame.OnPlane(face.Point, face.Normal) : null);
            if (activeSketch != null || (target as Feat)?.Sketch != null)
            {
                activeSketch = activeSketch == null ? ((Feat)target).Sketch : null;
            }
            else if (frame != null)
            {
                StartSketch("Sketch", "ProfileFeature", frame);
            }

            Selection.Clear();
        }

        public void Insert3DSketch(bool updateEditRebuild)
        {
            if (activeSketch != null)
            {
                activeSketch = null;
            }
            else
            {
                StartSketch("3DSketch", "3DProfileFeature", Frame.Front);
            }

            Selection.Clear();
        }

        private void StartSketch(string prefix, string type, Frame frame)
        {
            var feature = AddFeature(NextName(prefix), type);
            feature.Sketch = activeSketch = new SketchImpl(this, feature, frame);
        }

        private static double[] Pt(double x, double y, double z) => new[] { x, y, z };

        private Seg Add(int kind, bool closed, params double[][] points)
        {
            if (activeSketch == null)
            {
                return null;
            }

            var segment = new Seg(activeSketch, kind, points, closed);
            activeSketch.Segs.Add(segment);
            return segment;
        }

        private object Polyline(double[][] corners)
        {
            if (activeSketch == null)
            {
                return null;
            }

            return corners.Select((c, i) => (object)Add(0, false, c, corners[(i + 1) % corners.Length])).ToArray();
        }

        public SketchSegment CreateLine(double x1, double y1, double z1, double x2, double y2, double z2) => Add(0, false, Pt(x1, y1, z1), Pt(x2, y2, z2));

        public SketchSegment CreateCenterLine(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            var line = Add(0, false, Pt(x1, y1, z1), Pt(x2, y2, z2));
            if (line != null)
            {
                line.ConstructionGeometry = true;
            }

            return line;
        }

        public SketchSegment CreateCircleByRadius(double xc, double yc, double zc, double radius) =>
            radius <= 0 ? null : Add(1, true, Pt(xc, yc, zc), Pt(xc + radius, yc, zc), Pt(xc + radius, yc, zc));

        public SketchSegment CreateArc(double xc, double yc, double zc, double x1, double y1, double z1, double x2, double y2, double z2, short direction)
        {
            var arc = Add(1, false, Pt(xc, yc, zc), Pt(x1, y1, z1), Pt(x2, y2, z2));
            if (arc != null)
            {
                arc.Dir = direction;
            }

            return arc;
        }

        public SketchSegment CreateEllipse(double xc, double yc, double zc, double xMajor, double yMajor, double zMajor, double xMinor, double yMinor, double zMinor) =>
            Add(2, true, Pt(xc, yc, zc), Pt(xMajor, yMajor, zMajor), Pt(xMinor, yMinor, zMinor));

        public object CreateCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2) =>
            Polyline(new[] { Pt(x1, y1, z1), Pt(x2, y1, z1), Pt(x2, y2, z1), Pt(x1, y2, z1) });

        public object CreateCenterRectangle(double xc, double yc, double zc, double x2, double y2, double z2)
        {
            double dx = Math.Abs(x2 - xc), dy = Math.Abs(y2 - yc);
            return Polyline(new[] { Pt(xc - dx, yc - dy, zc), Pt(xc + dx, yc - dy, zc), Pt(xc + dx, yc + dy, zc), Pt(xc - dx, yc + dy, zc) });
        }

        public object CreatePolygon(double xc, double yc, double zc, double xp, double yp, double zp, int sides, bool inscribed)
        {
            if (sides < 3)
            {
                return null;
            }

            double r = Math.Sqrt((xp - xc) * (xp - xc) + (yp - yc) * (yp - yc)), a0 = Math.Atan2(yp - yc, xp - xc);
            if (inscribed)
            {
                r /= Math.Cos(Math.PI / sides);
                a0 += Math.PI / sides;
            }

            return Polyline(Enumerable.Range(0, sides).Select(i => Pt(xc + r * Math.Cos(a0 + 2 * Math.PI * i / sides), yc + r * Math.Sin(a0 + 2 * Math.PI * i / sides), zc)).ToArray());
        }

        public SketchSegment CreateSpline(object pointData)
        {
            var values = pointData as double[];
            return values == null || values.Length < 6 ? null
                : Add(3, false, Enumerable.Range(0, values.Length / 3).Select(i => Pt(values[3 * i], values[3 * i + 1], values[3 * i + 2])).ToArray());
        }

        /// <summary>
        /// The natural-ends flag is ignored, so this behaves the same as CreateSpline.
        /// </summary>
        public SketchSegment CreateSpline2(object pointData, bool simulateNaturalEnds) => CreateSpline(pointData);

        private List<Seg> SelectedSegments() => Selection.Select(s => s.Item as Seg).Where(s => s != null && s.Sketch == activeSketch).ToList();

        /// <summary>
        /// The chain, capEnds and addDimensions arguments are ignored. Only lines and arcs are
        /// offset, and no dimensions are created, whereas SolidWorks offsets every selected entity
        /// type.
        /// </summary>
        public bool SketchOffset(double offset, bool bothDirections, bool chain, bool capEnds, bool makeConstruction, bool addDimensions)
        {
            var seeds = SelectedSegments();
            if (seeds.Count == 0)
            {
                return false;
            }

            double[] center = V.Box(seeds.SelectMany(s => s.Sample())).Aggregate((a, b) => V.Mul(V.Add(a, b), 0.5));
            foreach (double d in bothDirections ? new[] { offset, -offset } : new[] { offset })
            {
                foreach (var seed in seeds)
                {
                    if (seed.Kind == 0)
                    {
                        double[] along = V.Norm(V.Sub(seed.P[1], seed.P[0])), normal = { -along[1], along[0], 0 };
                        double side = V.Dot(normal, V.Sub(seed.P[0], center)) < 0 ? -d : d;
                        seed.Copy(p => V.Add(p, V.Mul(normal, side))).ConstructionGeometry = makeConstruction;
                    }
                    else if (seed.Kind == 1)
                    {
                        seed.Copy(p => V.Add(seed.P[0], V.Mul(V.Sub(p, seed.P[0]), (seed.Radius + d) / seed.Radius))).ConstructionGeometry = makeConstruction;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The deleteInstances argument and all the dimension flags are ignored, so no instances
        /// are skipped and no dimensions are created.
        /// </summary>
        public bool CreateLinearSketchStepAndRepeat(int numX, int numY, double spacingX, double spacingY, double angleX, double angleY, string deleteInstances, bool xSpacingDim, bool ySpacingDim, bool angleDim, bool createNumOfInstancesDimInXDir, bool createNumOfInstancesDimInYDir)
        {
            var seeds = SelectedSegments();
            for (int i = 0; i < Math.Max(numX, 1); i++)
            {
                for (int j = 0; j < Math.Max(numY, 1); j++)
                {
                    double[] shift = { i * spacingX * Math.Cos(angleX) + j * spacingY * Math.Cos(angleY), i * spacingX * Math.Sin(angleX) + j * spacingY * Math.Sin(angleY), 0 };
                    seeds.ForEach(s => { if (i + j > 0) s.Copy(p => V.Add(p, shift)); });
                }
            }

            return seeds.Count > 0;
        }

        /// <summary>
        /// The patternRotate argument, deleteInstances and the dimension flags are ignored. Copies
        /// are always rotated about the centre, and no dimensions are created.
        /// </summary>
        public bool CreateCircularSketchStepAndRepeat(double arcRadius, double arcAngle, int patternNum, double patternSpacing, bool patternRotate, string deleteInstances, bool radiusDim, bool angleDim, bool createNumOfInstancesDim)
        {
            var seeds = SelectedSegments();
            double cx = arcRadius * Math.Cos(arcAngle), cy = arcRadius * Math.Sin(arcAngle);
            for (int k = 1; k < patternNum; k++)
            {
                double c = Math.Cos(k * patternSpacing), s = Math.Sin(k * patternSpacing);
                seeds.ForEach(seed => seed.Copy(p => new[] { cx + (p[0] - cx) * c - (p[1] - cy) * s, cy + (p[0] - cx) * s + (p[1] - cy) * c, p[2] }));
            }

            return seeds.Count > 0 && patternNum > 1;
        }

        // The ModelDoc2 calls that work on the active sketch.
        public bool SketchMirror()
        {
            var segments = SelectedSegments();
            var axis = segments.LastOrDefault(s => s.Kind == 0 && Selection.Any(x => x.Item == s && x.Mark == 1));
            if (axis == null || segments.Count < 2)
            {
                return false;
            }

            double[] a = axis.P[0], u = V.Norm(V.Sub(axis.P[1], axis.P[0]));
            segments.Where(s => s != axis).ToList().ForEach(s => s.Copy(p => V.Sub(V.Mul(V.Add(a, V.Mul(u, V.Dot(V.Sub(p, a), u))), 2), p), true));
            return true;
        }

        private object AddDimension(int kind)
        {
            var target = Selection.Select(s => s.Item as Seg).FirstOrDefault(s => s != null);
            if (target == null)
            {
                return null;
            }

            var dimension = new Dim { Target = target, Kind = kind, Name = NextName("D"), Value = target.Kind == 1 ? (kind == 1 ? target.Radius : 2 * target.Radius) : target.GetLength() };
            Dimensions.Add(dimension);
            return dimension;
        }

        /// <summary>
        /// The placement point is ignored. The dimension binds only to the first selected segment.
        /// </summary>
        public object AddDimension2(double x, double y, double z) => AddDimension(0);
        public object AddRadialDimension2(double x, double y, double z) => AddDimension(1);
        public object AddDiameterDimension2(double x, double y, double z) => AddDimension(2);

        /// <summary>
        /// The alignment, flip, mirror, width and spacing arguments are ignored. Only the text and
        /// its position are kept.
        /// </summary>
        public SketchText IInsertSketchText(double x, double y, double z, string text, int alignment, int flipDirection, int horizontalMirror, int widthFactor, int spaceBetweenChars)
        {
            if (activeSketch == null || string.IsNullOrEmpty(text))
            {
                return null;
            }

            var item = new TextItem { Text = text, Position = Pt(x, y, z) };
            activeSketch.Texts.Add(item);
            return item;
        }
    }
}
