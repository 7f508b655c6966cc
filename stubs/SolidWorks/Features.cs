// Plain stand-in for SolidWorks and its interop assemblies: features, bodies, faces, edges and vertices, and the
// feature manager calls that add them. Each feature adds plain faces and edges with boxes and areas to a body and
// changes its volume by what the arguments describe (profile area times depth, Pappus for revolves, and so on).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    internal sealed class Feat : Feature
    {
        internal readonly PartDocument Doc;
        internal readonly string Type;
        internal readonly List<Feat> Subs = new List<Feat>();
        internal readonly List<FaceImpl> Faces = new List<FaceImpl>();
        internal readonly List<EdgeImpl> Edges = new List<EdgeImpl>();
        internal Feat Parent;
        internal SketchImpl Sketch;
        internal Frame Plane;
        internal BodyImpl Body;
        internal FeatData Data;
        internal double Volume;

        internal Feat(PartDocument doc, string name, string type)
        {
            Doc = doc;
            Name = name;
            Type = type;
        }

        public string Name { get; set; }

        private Feat Next()
        {
            var siblings = Parent?.Subs ?? Doc.Features;
            int index = siblings.IndexOf(this);
            return index >= 0 && index + 1 < siblings.Count ? siblings[index + 1] : null;
        }

        public object GetNextFeature() => Parent == null ? Next() : null;
        public object GetFirstSubFeature() => Subs.FirstOrDefault();
        public object GetNextSubFeature() => Parent == null ? null : Next();
        public object GetSpecificFeature2() => (object)Sketch ?? (object)Data ?? this;
        public string GetTypeName2() => Type;
        public object GetBody() => Body;
        public Body2 IGetBody2() => Body;
        public object GetDefinition() => Data;
        public object GetFaces() => Faces.Count == 0 ? null : Faces.Cast<object>().ToArray();
        /// <summary>
        /// Always false in this stub; SolidWorks reports whether the feature is actually
        /// suppressed.
        /// </summary>
        public bool IsSuppressed() => false;
        /// <summary>
        /// This stub changes nothing: it returns true only when the definition passed in is this
        /// feature's own data object. In SolidWorks the call rebuilds the feature from the edited
        /// definition.
        /// </summary>
        public bool ModifyDefinition(object definition, object topDoc, object component) => definition != null && definition == Data;

        public bool Select2(bool append, int mark) => Doc.Select(this, Plane != null ? swSelectType_e.swSelDATUMPLANES
            : Sketch != null ? swSelectType_e.swSelSKETCHES : swSelectType_e.swSelBODYFEATURES, Name, append, mark);
    }

    internal sealed class FeatData : ILinearPatternFeatureData, IMirrorPatternFeatureData, IMirrorSolidFeatureData
    {
        public bool BodyPattern { get; set; }
        public bool PropagateVisualProperty { get; set; }
        /// <summary>
        /// Always true here, and ReleaseSelectionAccess does nothing. In SolidWorks these calls
        /// open and close access to the definition's selections.
        /// </summary>
        public bool AccessSelections(object topDoc, object component) => true;
        public void ReleaseSelectionAccess() { }
    }

    internal sealed class BodyImpl : Body2
    {
        internal readonly PartDocument Doc;
        internal readonly List<FaceImpl> Faces = new List<FaceImpl>();
        internal readonly List<EdgeImpl> Edges = new List<EdgeImpl>();
        internal double Volume;
        internal double[] Min, Max;

        internal BodyImpl(PartDocument doc, string name)
        {
            Doc = doc;
            Name = name;
        }

        public string Name { get; set; }
        /// <summary>
        /// Always true in this stub; SolidWorks reports whether the body is actually shown or
        /// hidden.
        /// </summary>
        public bool Visible => true;
        internal double Area => Faces.Sum(f => f.Area);
        public object GetFaces() => Faces.Cast<object>().ToArray();
        public object GetEdges() => Edges.Cast<object>().ToArray();
        public int GetFaceCount() => Faces.Count;
        public string GetSelectionId() => Name;
        int Body2.GetType() => (int)swBodyType_e.swSolidBody;
        public bool Select(bool append, int mark) => Doc.Select(this, swSelectType_e.swSelSOLIDBODIES, Name, append, mark);
        public bool Select2(bool append, SelectData data) => Select(append, data?.Mark ?? 0);

        /// <summary>
        /// The first three values are the centre of the bounding box, not a true centre of mass.
        /// The six moment-of-inertia entries are always zero, whereas SolidWorks fills all twelve
        /// from the real geometry. Volume is the running total the feature methods add up, not a
        /// value measured from the shape.
        /// </summary>
        public object GetMassProperties(double density) => new[]
        {
            (Min[0] + Max[0]) / 2, (Min[1] + Max[1]) / 2, (Min[2] + Max[2]) / 2, Volume, Area, Volume * density, 0, 0, 0, 0, 0, 0
        };

        internal void Grow(IEnumerable<FaceImpl> faces)
        {
            var box = V.Box(faces.SelectMany(f => new[] { f.Min, f.Max }).Concat(Min == null ? new double[0][] : new[] { Min, Max }));
            Min = box[0];
            Max = box[1];
        }
    }

    internal sealed class Surf : Surface
    {
        private readonly string kind;
        internal Surf(string kind) => this.kind = kind;
        public bool IsPlane() => kind == "plane";
        public bool IsCylinder() => kind == "cylinder";
        public bool IsCone() => kind == "cone";
        public bool IsSphere() => kind == "sphere";
        public bool IsTorus() => kind == "torus";
        public bool IsRevolved() => kind == "revolved";
        public bool IsSwept() => kind == "swept";
    }

    internal sealed class FaceImpl : Face2, Entity
    {
        internal int Id;
        internal BodyImpl Body;
        internal Feat Feature;
        internal string Kind;
        internal double Area;
        internal double[] Min, Max, Normal, Point;

        public object GetSurface() => new Surf(Kind);
        public double GetArea() => Area;
        public object GetBody() => Body;
        public object GetBox() => Min.Concat(Max).ToArray();
        public int GetFaceId() => Id;
        public object GetFeature() => Feature;
        public Feature GetSeedFeature() => Feature;
        public bool Select2(bool append, int mark) => Body.Doc.Select(this, swSelectType_e.swSelFACES, string.Empty, append, mark);
        public bool Select4(bool append, SelectData data) => Select2(append, data?.Mark ?? 0);
        internal bool Contains(double[] p, double tolerance) => Enumerable.Range(0, 3).All(i => p[i] >= Min[i] - tolerance && p[i] <= Max[i] + tolerance);
    }

    internal sealed class VertexImpl : Vertex, Entity
    {
        internal BodyImpl Body;
        internal double[] P;
        public object GetPoint() => P.ToArray();
        public bool Select2(bool append, int mark) => Body.Doc.Select(this, swSelectType_e.swSelVERTICES, string.Empty, append, mark, P);
        public bool Select4(bool append, SelectData data) => Select2(append, data?.Mark ?? 0);
    }

    /// <summary>A line edge (A to B, parameter = distance) or a circular edge (center C, axis N, start direction X, radius R, parameter = angle).</summary>
    internal sealed class EdgeImpl : Edge, Entity, Curve, CurveParamData
    {
        internal int Id;
        internal BodyImpl Body;
        internal FaceImpl[] Faces = new FaceImpl[0];
        internal double[] A, B, C, N, X;
        internal double R, Angle;
        internal VertexImpl Start, End;

        internal bool Circular => R > 0;
        internal double Length => Circular ? R * Angle : V.Dist(A, B);

        internal double[] At(double u) => Circular
            ? V.Add(C, V.Add(V.Mul(X, R * Math.Cos(u)), V.Mul(V.Cross(N, X), R * Math.Sin(u))))
            : V.Add(A, V.Mul(V.Norm(V.Sub(B, A)), u));

        internal IEnumerable<double[]> Points => Enumerable.Range(0, 33).Select(i => At(UMaxValue * i / 32));

        internal double DistanceTo(double[] p)
        {
            if (Circular)
            {
                double h = V.Dot(V.Sub(p, C), N);
                double r = V.Len(V.Sub(V.Sub(p, C), V.Mul(N, h)));
                return Math.Sqrt(h * h + (r - R) * (r - R));
            }

            double t = Math.Max(0, Math.Min(Length, V.Dot(V.Sub(p, A), V.Norm(V.Sub(B, A)))));
            return V.Dist(p, At(t));
        }

        /// <summary>The distance along the ray to the edge where it passes within radius of it, or -1.</summary>
        internal double RayHit(double[] origin, double[] direction, double radius)
        {
            var best = Points.Select(p => new { t = V.Dot(V.Sub(p, origin), direction), p })
                .Select(h => new { h.t, d = V.Dist(h.p, V.Add(origin, V.Mul(direction, h.t))) }).OrderBy(h => h.d).First();
            return best.d <= radius && best.t >= 0 ? best.t : -1;
        }

        public Body2 GetBody() => Body;
        public object GetCurve() => this;
        public CurveParamData GetCurveParams3() => this;
        public object GetStartVertex() => Start;
        public object GetEndVertex() => End;
        public object GetTwoAdjacentFaces2() => Faces.Cast<object>().ToArray();
        public bool Select2(bool append, int mark) => Body.Doc.Select(this, swSelectType_e.swSelEDGES, string.Empty, append, mark);
        public bool Select4(bool append, SelectData data) => Select2(append, data?.Mark ?? 0);
        /// <summary>
        /// numDerivs is ignored and only the point at the parameter comes back. SolidWorks also
        /// returns the requested derivatives.
        /// </summary>
        public object Evaluate2(double parameter, int numDerivs) => At(parameter);
        public double GetLength3(double startParam, double endParam) => (Circular ? R : 1) * Math.Abs(endParam - startParam);
        public bool IsLine() => !Circular;
        public bool IsCircle() => Circular;
        public bool IsEllipse() => false;
        public bool IsBcurve() => false;
        public object StartPoint => At(0);
        public object EndPoint => At(UMaxValue);
        public double UMinValue => 0;
        public double UMaxValue => Circular ? Angle : Length;
    }

    internal sealed partial class PartDocument : FeatureManager
    {
        private FaceImpl AddFace(BodyImpl body, Feat feature, string kind, double area, IEnumerable<double[]> points, double[] normal = null)
        {
            var box = V.Box(points);
            var face = new FaceImpl
            {
                Id = ++NextId, Body = body, Feature = feature, Kind = kind, Area = area, Min = box[0], Max = box[1],
                Normal = normal == null ? null : V.Norm(normal), Point = V.Mul(V.Add(box[0], box[1]), 0.5)
            };
            body.Faces.Add(face);
            feature.Faces.Add(face);
            return face;
        }

        private EdgeImpl AddEdge(BodyImpl body, Feat feature, EdgeImpl edge, params FaceImpl[] faces)
        {
            edge.Id = ++NextId;
            edge.Body = body;
            edge.Faces = faces.Where(f => f != null).ToArray();
            if (!edge.Circular)
            {
                edge.Start = new VertexImpl { Body = body, P = edge.A };
                edge.End = new VertexImpl { Body = body, P = edge.B };
            }

            body.Edges.Add(edge);
            feature.Edges.Add(edge);
            return edge;
        }

        private EdgeImpl AddLine(BodyImpl body, Feat feature, double[] a, double[] b, params FaceImpl[] faces) =>
            AddEdge(body, feature, new EdgeImpl { A = a, B = b }, faces);

        private EdgeImpl AddCircle(BodyImpl body, Feat feature, double[] center, double[] axis, double radius, double[] start, double angle, params FaceImpl[] faces) =>
            radius <= 1e-12 ? null : AddEdge(body, feature, new EdgeImpl { C = center, N = V.Norm(axis), X = V.Norm(start), R = radius, Angle = angle }, faces);

        private static double[] Perpendicular(double[] n) => V.Norm(V.Cross(n, Math.Abs(n[2]) < 0.9 ? new double[] { 0, 0, 1 } : new double[] { 1, 0, 0 }));

        /// <summary>Faces and edges of a profile moved from z0 to z1 along the sketch normal; cut prisms face inward.</summary>
        private void AddPrism(BodyImpl body, Feat feature, Frame frame, Profile profile, double z0, double z1, bool cap0, bool cap1, bool cut)
        {
            double depth = z1 - z0, inward = cut ? -1 : 1;
            double[] center = frame.ToModel(profile.Center);
            IEnumerable<double[]> Outline(double z) => profile.Sides.SelectMany(s => s.Sample()).Select(p => frame.ToModel(p[0], p[1], z));
            FaceImpl bottom = cap0 ? AddFace(body, feature, "plane", profile.Area, Outline(z0), V.Mul(frame.N, -inward)) : null;
            FaceImpl top = cap1 ? AddFace(body, feature, "plane", profile.Area, Outline(z1), V.Mul(frame.N, inward)) : null;
            var sides = new List<KeyValuePair<Seg, FaceImpl>>();
            foreach (var side in profile.Sides)
            {
                var points = side.Sample().Select(p => frame.ToModel(p[0], p[1], z0)).ToList();
                double[] normal = null;
                if (side.Kind == 0)
                {
                    normal = V.Norm(V.Cross(V.Sub(points[1], points[0]), frame.N));
                    normal = V.Mul(normal, V.Dot(normal, V.Sub(points[0], center)) < 0 ? -inward : inward);
                }

                var face = AddFace(body, feature, side.Kind == 0 ? "plane" : side.Kind == 1 ? "cylinder" : "swept", side.GetLength() * depth,
                    points.Concat(points.Select(p => V.Add(p, V.Mul(frame.N, depth)))), normal);
                sides.Add(new KeyValuePair<Seg, FaceImpl>(side, face));
                foreach (double z in new[] { z0, z1 })
                {
                    var cap = z == z0 ? bottom : top;
                    if (side.Kind == 0 || side.Kind == 3 || !side.Closed)
                    {
                        var ends = side.Sample();
                        AddLine(body, feature, frame.ToModel(ends[0][0], ends[0][1], z), frame.ToModel(ends[ends.Count - 1][0], ends[ends.Count - 1][1], z), face, cap);
                    }
                    else
                    {
                        AddCircle(body, feature, frame.ToModel(side.P[0][0], side.P[0][1], z), frame.N, side.Kind == 1 ? side.Radius : (V.Dist(side.P[0], side.P[1]) + V.Dist(side.P[0], side.P[2])) / 2,
                            V.Sub(frame.ToModel(side.P[1]), frame.ToModel(side.P[0])), 2 * Math.PI, face, cap);
                    }
                }
            }

            foreach (var side in sides.Where(s => !s.Key.Closed))
            {
                var start = side.Key.Sample()[0];
                var previous = sides.FirstOrDefault(o => o.Key != side.Key && o.Key.Sample().Any(p => V.Dist(p, start) < 1e-7));
                AddLine(body, feature, frame.ToModel(start[0], start[1], z0), frame.ToModel(start[0], start[1], z1), side.Value, previous.Value);
            }
        }

        private SketchImpl TakeSketch(int mark)
        {
            var sketch = activeSketch ?? Marked(mark).Select(s => (s.Item as Feat)?.Sketch ?? (s.Item as Seg)?.Sketch).FirstOrDefault(s => s != null);
            activeSketch = null;
            return sketch;
        }

        private void Absorb(Feat owner, SketchImpl sketch)
        {
            if (sketch != null && sketch.Feature.Parent == null)
            {
                Features.Remove(sketch.Feature);
                sketch.Feature.Parent = owner;
                owner.Subs.Add(sketch.Feature);
            }
        }

        /// <summary>The body a new feature goes into: an overlapping body for cuts and merged bosses, else a new body named after the feature.</summary>
        private BodyImpl TargetBody(Feat feature, bool cut, bool merge, double[][] box)
        {
            var body = cut || merge ? Bodies.FirstOrDefault(b => Enumerable.Range(0, 3).All(i => b.Min[i] <= box[1][i] + 1e-9 && b.Max[i] >= box[0][i] - 1e-9)) ?? (cut ? Bodies.FirstOrDefault() : null) : null;
            if (body == null && !cut)
            {
                Bodies.Add(body = new BodyImpl(this, feature.Name));
            }

            return feature.Body = body;
        }

        private Feat Finish(Feat feature, BodyImpl body, double volume, SketchImpl sketch)
        {
            Absorb(feature, sketch);
            // Volumes in this stub are estimates from the arguments, such as profile area times
            // depth, and a cut removes at most the body's current volume. SolidWorks computes the
            // exact result of the boolean operation. For example, a 0.1 m³ cut into a 0.06 m³ body
            // is recorded here as −0.06.
            feature.Volume = volume < 0 ? -Math.Min(-volume, body.Volume) : volume;
            body.Volume += feature.Volume;
            if (volume > 0)
            {
                body.Grow(feature.Faces);
            }

            Selection.Clear();
            return feature;
        }

        /// <summary>How far the bodies reach from the frame's plane along direction sign * normal.</summary>
        private double Reach(Frame frame, double sign) =>
            Bodies.SelectMany(b => V.Corners(b.Min, b.Max)).Select(p => sign * V.Dot(V.Sub(p, frame.O), frame.N)).DefaultIfEmpty(0).Max();

        private Feature Extrude(bool cut, bool singleDirection, bool reverse, int end1, double depth1, double depth2, bool merge, double thin)
        {
            var sketch = TakeSketch(-1);
            var profile = sketch?.Profile();
            double area = thin > 0 ? profile?.Perimeter * thin ?? 0 : profile?.Area ?? 0;
            if (area <= 0 || (cut && Bodies.Count == 0))
            {
                return null;
            }

            double sign = (cut ? -1 : 1) * (reverse ? -1 : 1);
            sign = cut && Reach(sketch.Frame, sign) <= 0 ? -sign : sign;
            bool toBody = end1 != (int)swEndConditions_e.swEndCondBlind && end1 != (int)swEndConditions_e.swEndCondMidPlane;
            double length = toBody && Reach(sketch.Frame, sign) > 0 ? Reach(sketch.Frame, sign) : depth1;
            double z0 = end1 == (int)swEndConditions_e.swEndCondMidPlane ? -depth1 / 2 : singleDirection ? 0 : -sign * depth2;
            double z1 = end1 == (int)swEndConditions_e.swEndCondMidPlane ? depth1 / 2 : sign * length;
            if (z0 > z1)
            {
                (z0, z1) = (z1, z0);
            }

            var feature = AddFeature(NextName((cut ? "Cut-" : string.Empty) + (thin > 0 ? "Extrude-Thin" : cut ? "Extrude" : "Boss-Extrude")), cut ? "Cut" : "Extrusion");
            var box = V.Box(new[] { sketch.Frame.ToModel(profile.Min[0], profile.Min[1], z0), sketch.Frame.ToModel(profile.Max[0], profile.Max[1], z1) });
            var body = TargetBody(feature, cut, merge, box);
            bool through = end1 == (int)swEndConditions_e.swEndCondThroughAll;
            AddPrism(body, feature, sketch.Frame, profile, z0, z1, !cut || (sign < 0 && !through), !cut || (sign > 0 && !through), cut);
            return Finish(feature, body, (cut ? -1 : 1) * area * (z1 - z0), sketch);
        }

        /// <summary>
        /// Only sd, dir, t1, d1, d2 and merge are used here; flip, t2, the draft settings, offsets,
        /// feature scope and start offset are ignored, although SolidWorks applies them. Any end
        /// condition other than blind or mid-plane extends to the farthest reach of the existing
        /// bodies.
        /// </summary>
        public Feature FeatureExtrusion3(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, bool useFeatScope, bool useAutoSelect, int t0, double startOffset, bool flipStartOffset) =>
            Extrude(false, sd, dir, t1, d1, d2, merge, 0);

        public Feature FeatureExtrusionThin2(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool merge, double thk1, double thk2, double endThk, int revThinDir, int capEnds, bool addBends, double bendRad, bool useFeatScope, bool useAutoSelect, int t0, double startOffset, bool flipStartOffset) =>
            Extrude(false, sd, dir, t1, d1, d2, merge, thk1);

        public Feature FeatureCut4(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, bool normalCut, bool useFeatScope, bool useAutoSelect, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, int t0, double startOffset, bool flipStartOffset, bool optimizeGeometry) =>
            Extrude(true, sd, dir, t1, d1, d2, true, 0);

        public Feature FeatureCutThin2(bool sd, bool flip, bool dir, int t1, int t2, double d1, double d2, bool dchk1, bool dchk2, bool ddir1, bool ddir2, double dang1, double dang2, bool offsetReverse1, bool offsetReverse2, bool translateSurface1, bool translateSurface2, double thk1, double thk2, double endThk, int revThinDir, int capEnds, bool useFeatScope, double bendRad, bool useAutoSelect, bool assemblyFeatureScope, int t0, double startOffset, bool flipStartOffset) =>
            Extrude(true, sd, dir, t1, d1, d2, true, thk1);

        private static double[] Rotate(double[] p, double[] a, double[] u, double angle)
        {
            double[] v = V.Sub(p, a);
            return V.Add(a, V.Add(V.Add(V.Mul(v, Math.Cos(angle)), V.Mul(V.Cross(u, v), Math.Sin(angle))), V.Mul(u, V.Dot(u, v) * (1 - Math.Cos(angle)))));
        }

        /// <summary>
        /// Only the first thin thickness and the two direction angles are used, and their sum is
        /// capped at a full turn. Both end-condition types, the offsets and feature scope are
        /// ignored here, unlike in SolidWorks. The volume follows Pappus's rule: angle times
        /// profile area times the distance of the profile centre from the axis.
        /// </summary>
        public Feature FeatureRevolve2(bool singleDir, bool isSolid, bool isThin, bool isCut, bool reverseDir, bool bothDirectionUpToSameEntity, int dir1Type, int dir2Type, double dir1Angle, double dir2Angle, bool offsetReverse1, bool offsetReverse2, double offsetDistance1, double offsetDistance2, int thinType, double thinThickness1, double thinThickness2, bool merge, bool useFeatScope, bool useAutoSelect)
        {
            var axisItem = Marked(16).Select(s => s.Item).FirstOrDefault();
            var sketch = TakeSketch(0) ?? (axisItem as Seg)?.Sketch;
            var axisSegment = axisItem as Seg ?? sketch?.Segs.FirstOrDefault(s => s.Kind == 0 && s.ConstructionGeometry);
            var axisEdge = axisItem as EdgeImpl;
            if (sketch == null || (axisSegment?.Kind != 0 && axisEdge?.Circular != false))
            {
                return null;
            }

            double[] a = axisEdge?.A ?? sketch.Frame.ToModel(axisSegment.P[0]), b = axisEdge?.B ?? sketch.Frame.ToModel(axisSegment.P[1]), u = V.Norm(V.Sub(b, a));
            var profile = sketch.Profile(axisSegment);
            double angle = Math.Min(2 * Math.PI, singleDir ? dir1Angle : dir1Angle + dir2Angle);
            angle = angle <= 0 ? 2 * Math.PI : angle;
            double area = isThin ? profile.Perimeter * thinThickness1 : profile.Area;
            Func<double[], double> radius = p => V.Len(V.Sub(V.Sub(p, a), V.Mul(u, V.Dot(V.Sub(p, a), u))));
            if (area <= 0 || profile.Min == null || (isCut && Bodies.Count == 0))
            {
                return null;
            }

            var feature = AddFeature(NextName(isCut ? "Cut-Revolve" : "Revolve"), isCut ? "RevCut" : "Revolution");
            double sign = reverseDir ? -1 : 1;
            IEnumerable<double[]> Swept(IEnumerable<double[]> points) => points.SelectMany(p => Enumerable.Range(0, 25).Select(i => Rotate(p, a, u, sign * angle * i / 24)));
            var outline = profile.Sides.SelectMany(s => s.Sample()).Select(p => sketch.Frame.ToModel(p)).ToList();
            var body = TargetBody(feature, isCut, merge, V.Box(Swept(outline)));
            var circles = new List<double[]>();
            foreach (var side in profile.Sides)
            {
                var points = side.Sample().Select(p => sketch.Frame.ToModel(p)).ToList();
                double r0 = radius(points[0]), r1 = radius(points[points.Count - 1]), h0 = V.Dot(V.Sub(points[0], a), u), h1 = V.Dot(V.Sub(points[points.Count - 1], a), u);
                if (r0 < 1e-9 && r1 < 1e-9)
                {
                    continue;
                }

                string kind = side.Kind != 0 ? "revolved" : Math.Abs(r0 - r1) < 1e-9 ? "cylinder" : Math.Abs(h0 - h1) < 1e-9 ? "plane" : "cone";
                var face = AddFace(body, feature, kind, side.GetLength() * angle * points.Average(radius), Swept(points), kind == "plane" ? u : null);
                foreach (var p in new[] { points[0], points[points.Count - 1] }.Where(p => radius(p) > 1e-9 && !circles.Any(c => V.Dist(c, p) < 1e-9)))
                {
                    circles.Add(p);
                    double[] center = V.Add(a, V.Mul(u, V.Dot(V.Sub(p, a), u)));
                    AddCircle(body, feature, center, V.Mul(u, sign), radius(p), V.Sub(p, center), angle, face);
                }
            }

            if (angle < 2 * Math.PI - 1e-9)
            {
                AddFace(body, feature, "plane", profile.Area, outline, sketch.Frame.N);
                AddFace(body, feature, "plane", profile.Area, outline.Select(p => Rotate(p, a, u, sign * angle)), Rotate(sketch.Frame.N, new double[3], u, sign * angle));
            }

            return Finish(feature, body, (isCut ? -1 : 1) * angle * area * radius(sketch.Frame.ToModel(profile.Center)), sketch);
        }

        private Feature Sweep(bool cut, bool merge, bool circular, double diameter)
        {
            var pathItem = Marked(4).Select(s => s.Item).FirstOrDefault() ?? (circular ? Selection.Select(s => s.Item).FirstOrDefault() : null);
            var pathSketch = (pathItem as Feat)?.Sketch;
            var paths = pathSketch != null ? pathSketch.Segs.Where(s => !s.ConstructionGeometry).Select(s => s.Sample().Select(p => pathSketch.Frame.ToModel(p)).ToList()).ToList()
                : pathItem is Seg segment ? new[] { segment.Sample().Select(p => segment.Sketch.Frame.ToModel(p)).ToList() }.ToList()
                : pathItem is EdgeImpl edge ? new[] { edge.Points.ToList() }.ToList() : null;
            var profileSketch = circular ? null : Marked(1).Select(s => (s.Item as Feat)?.Sketch).FirstOrDefault(s => s != null && s != pathSketch);
            var profile = profileSketch?.Profile();
            double area = circular ? Math.PI * diameter * diameter / 4 : profile?.Area ?? 0;
            if (paths == null || paths.Count == 0 || area <= 0 || (cut && Bodies.Count == 0))
            {
                return null;
            }

            double r = circular ? diameter / 2 : V.Dist(profile.Min, profile.Max) / 2, length = paths.Sum(p => Enumerable.Range(0, p.Count - 1).Sum(i => V.Dist(p[i], p[i + 1])));
            var feature = AddFeature(NextName(cut ? "Cut-Sweep" : "Sweep"), cut ? "SweepCut" : "Sweep");
            var all = paths.SelectMany(p => p).ToList();
            var body = TargetBody(feature, cut, merge, V.Box(all.SelectMany(p => V.Corners(V.Sub(p, new[] { r, r, r }), V.Add(p, new[] { r, r, r })))));
            int sides = circular ? 1 : profile.Sides.Count;
            foreach (var path in paths)
            {
                double pathLength = Enumerable.Range(0, path.Count - 1).Sum(i => V.Dist(path[i], path[i + 1]));
                var points = path.SelectMany(p => V.Corners(V.Sub(p, new[] { r, r, r }), V.Add(p, new[] { r, r, r }))).ToList();
                for (int i = 0; i < sides; i++)
                {
                    AddFace(body, feature, "swept", (circular ? 2 * Math.PI * r : profile.Sides[i].GetLength()) * pathLength, points);
                }
            }

            var first = paths[0];
            var last = paths[paths.Count - 1];
            if (V.Dist(first[0], last[last.Count - 1]) > 1e-9)
            {
                foreach (var end in new[] { new[] { first[0], first[1] }, new[] { last[last.Count - 1], last[last.Count - 2] } })
                {
                    double[] tangent = V.Norm(V.Sub(end[0], end[1]));
                    var cap = AddFace(body, feature, "plane", area, V.Corners(V.Sub(end[0], new[] { r, r, r }), V.Add(end[0], new[] { r, r, r })).Select(p => V.Sub(p, V.Mul(tangent, V.Dot(V.Sub(p, end[0]), tangent)))), tangent);
                    AddCircle(body, feature, end[0], tangent, r, Perpendicular(tangent), 2 * Math.PI, cap);
                }
            }

            Absorb(feature, pathSketch);
            return Finish(feature, body, (cut ? -1 : 1) * area * length, profileSketch);
        }

        /// <summary>
        /// In this stub the sweep ignores twist, alignment, tangency, the thin-body settings and
        /// the start and end matching. The faces are boxes around the path points rather than the
        /// shape SolidWorks would sweep.
        /// </summary>
        public Feature InsertProtrusionSwept4(bool propagate, bool alignment, int twistCtrlOption, bool keepTangency, bool bAdvancedSmoothing, int startMatchingType, int endMatchingType, bool isThinBody, double thickness1, double thickness2, int thinType, int pathAlign, bool merge, bool useFeatScope, bool useAutoSelect, double twistAngle, bool mergeSmoothFaces, bool circularProfile, double circularProfileDiameter, int directionOption) =>
            Sweep(false, merge, circularProfile, circularProfileDiameter);

        public Feature InsertCutSwept5(bool propagate, bool alignment, int twistCtrlOption, bool keepTangency, bool bAdvancedSmoothing, int startMatchingType, int endMatchingType, bool isThinBody, double thickness1, double thickness2, int thinType, int pathAlign, bool useFeatScope, bool useAutoSelect, double twistAngle, bool mergeSmoothFaces, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts, bool circularProfile, double circularProfileDiameter, int directionOption) =>
            Sweep(true, true, circularProfile, circularProfileDiameter);

        /// <summary>Fillets (round) or chamfers the selected edges, or the edges of the selected faces.</summary>
        private Feat EdgeTreatment(string kind, double size, bool round)
        {
            var edges = Selection.SelectMany(s => s.Item is EdgeImpl e ? new[] { e } : s.Item is FaceImpl f ? f.Body.Edges.Where(e => e.Faces.Contains(f)).ToArray() : new EdgeImpl[0]).Distinct().ToList();
            if (edges.Count == 0 || size <= 0)
            {
                return null;
            }

            var feature = AddFeature(NextName(kind), kind);
            foreach (var edge in edges)
            {
                var body = feature.Body = edge.Body;
                var normals = edge.Faces.Where(f => f.Normal != null).Select(f => f.Normal).ToArray();
                var added = new List<EdgeImpl>();
                if (!edge.Circular && normals.Length == 2)
                {
                    added.Add(AddLine(body, feature, V.Sub(edge.A, V.Mul(normals[1], size)), V.Sub(edge.B, V.Mul(normals[1], size)), edge.Faces[0]));
                    added.Add(AddLine(body, feature, V.Sub(edge.A, V.Mul(normals[0], size)), V.Sub(edge.B, V.Mul(normals[0], size)), edge.Faces[1]));
                }
                else if (edge.Circular && normals.Length > 0)
                {
                    added.Add(AddCircle(body, feature, edge.C, edge.N, edge.R - size, edge.X, edge.Angle));
                    added.Add(AddCircle(body, feature, V.Sub(edge.C, V.Mul(normals[0], size)), edge.N, edge.R, edge.X, edge.Angle));
                }

                var face = AddFace(body, feature, round ? (edge.Circular ? "torus" : "cylinder") : (edge.Circular ? "cone" : "plane"),
                    (round ? Math.PI / 2 : Math.Sqrt(2)) * size * edge.Length, added.Where(e => e != null).SelectMany(e => e.Points).Concat(edge.Points),
                    round || normals.Length < 2 ? null : V.Add(normals[0], normals[1]));
                added.Where(e => e != null).ToList().ForEach(e => e.Faces = e.Faces.Concat(new[] { face }).ToArray());
                double removed = Math.Min(body.Volume, (round ? 1 - Math.PI / 4 : 0.5) * size * size * edge.Length);
                feature.Volume -= removed;
                body.Volume -= removed;
                body.Edges.Remove(edge);
            }

            Selection.Clear();
            return feature;
        }

        /// <summary>
        /// Only r1 is used. The options, per-edge radii, setbacks and overflow type are ignored,
        /// whereas SolidWorks applies them.
        /// </summary>
        public object FeatureFillet(int options, double r1, int ftyp, int overflowType, object radii, object setBackDistances, object pointRadiusArray) => EdgeTreatment("Fillet", r1, true);

        /// <summary>
        /// Width is used as the size of both chamfer legs. The chamfer type, angle, other distance
        /// and vertex distances are ignored here, unlike in SolidWorks.
        /// </summary>
        public Feature InsertFeatureChamfer(int options, int chamferType, double width, double angle, double otherDist, double vertexChamDist1, double vertexChamDist2, double vertexChamDist3) =>
            EdgeTreatment("Chamfer", width, false);

        private static Frame PlaneOf(object item) => (item as Feat)?.Plane ?? (item is FaceImpl face && face.Normal != null ? Frame.OnPlane(face.Point, face.Normal) : null);

        private static double[] DirectionOf(object item)
        {
            switch (item)
            {
                case EdgeImpl edge: return edge.Circular ? edge.N : V.Norm(V.Sub(edge.B, edge.A));
                case Seg segment when segment.Kind == 0: return V.Norm(V.Sub(segment.Sketch.Frame.ToModel(segment.P[1]), segment.Sketch.Frame.ToModel(segment.P[0])));
                default: return PlaneOf(item)?.N;
            }
        }

        /// <summary>Copies the seeds' faces and edges through point and direction maps, into the seeds' bodies or, for body seeds, into new bodies.</summary>
        private bool Replicate(Feat feature, List<object> seeds, bool merge, Func<double[], double[]> point, Func<double[], double[]> direction)
        {
            var copies = seeds.OfType<BodyImpl>().Select(b => new { b.Faces, b.Edges, Body = b, b.Volume })
                .Concat(seeds.OfType<Feat>().Where(f => f.Body != null).Select(f => new { f.Faces, f.Edges, f.Body, f.Volume }))
                .Concat(seeds.OfType<FaceImpl>().Select(f => new { Faces = new List<FaceImpl> { f }, Edges = new List<EdgeImpl>(), f.Body, Volume = 0.0 })).ToList();
            foreach (var copy in copies)
            {
                var body = copy.Body;
                if (seeds.Contains(copy.Body) && !merge)
                {
                    Bodies.Add(body = new BodyImpl(this, feature.Name + "[" + (Bodies.Count(b => b.Name.StartsWith(feature.Name + "[", StringComparison.Ordinal)) + 1) + "]"));
                }

                foreach (var face in copy.Faces.ToList())
                {
                    AddFace(body, feature, face.Kind, face.Area, V.Corners(face.Min, face.Max).Select(point), face.Normal == null ? null : direction(face.Normal));
                }

                foreach (var edge in copy.Edges.ToList())
                {
                    AddEdge(body, feature, edge.Circular ? new EdgeImpl { C = point(edge.C), N = direction(edge.N), X = direction(edge.X), R = edge.R, Angle = edge.Angle } : new EdgeImpl { A = point(edge.A), B = point(edge.B) });
                }

                feature.Body = body;
                feature.Volume += copy.Volume;
                body.Volume += copy.Volume;
                if (copy.Volume > 0 || body != copy.Body)
                {
                    body.Grow(feature.Faces.Where(f => f.Body == body));
                }
            }

            return copies.Count > 0;
        }

        public Feature InsertMirrorFeature2(bool bodyMirror, bool geometryPattern, bool merge, bool knit, int scopeOptions)
        {
            var planeItem = Marked(2).Select(s => s.Item).FirstOrDefault();
            var plane = PlaneOf(planeItem);
            var seeds = Selection.Select(s => s.Item).Where(i => i != planeItem && (bodyMirror ? i is BodyImpl : !(i is BodyImpl))).ToList();
            if (plane == null || seeds.Count == 0)
            {
                return null;
            }

            var feature = AddFeature(NextName("Mirror"), bodyMirror ? "MirrorSolid" : "MirrorPattern");
            Replicate(feature, seeds, merge, p => V.Sub(p, V.Mul(plane.N, 2 * V.Dot(V.Sub(p, plane.O), plane.N))), v => V.Sub(v, V.Mul(plane.N, 2 * V.Dot(v, plane.N))));
            feature.Data = new FeatData();
            Selection.Clear();
            return feature;
        }

        public Feature FeatureLinearPattern5(int num1, double spacing1, int num2, double spacing2, bool flipDir1, bool flipDir2, string dName1, string dName2, bool geometryPattern, bool varySketch, bool hasOffset1, bool hasOffset2, bool ctrlByRatio1, bool ctrlByRatio2, bool offsetReverse1, bool offsetReverse2, bool synchronizeSubFeatures, bool propagateVisualProperty, int spacingType1, int spacingType2, bool bodyPattern, bool autoSelect)
        {
            double[] d1 = DirectionOf(Marked(1).Select(s => s.Item).FirstOrDefault()), d2 = DirectionOf(Marked(2).Select(s => s.Item).FirstOrDefault());
            var seeds = Marked(4).Select(s => s.Item).ToList();
            if (d1 == null || seeds.Count == 0 || num1 < 1)
            {
                return null;
            }

            d1 = V.Mul(d1, flipDir1 ? -spacing1 : spacing1);
            d2 = d2 == null ? new double[3] : V.Mul(d2, flipDir2 ? -spacing2 : spacing2);
            var feature = AddFeature(NextName("LPattern"), "LPattern");
            for (int i = 0; i < num1; i++)
            {
                for (int j = 0; j < (d2.Any(c => c != 0) ? Math.Max(num2, 1) : 1); j++)
                {
                    double[] shift = V.Add(V.Mul(d1, i), V.Mul(d2, j));
                    if (i + j > 0)
                    {
                        Replicate(feature, seeds, false, p => V.Add(p, shift), v => v);
                    }
                }
            }

            feature.Data = new FeatData { BodyPattern = bodyPattern, PropagateVisualProperty = propagateVisualProperty };
            Selection.Clear();
            return feature;
        }

        private static double SizeDiameter(string size)
        {
            var number = Regex.Match(size ?? string.Empty, @"(\d+)(?:/(\d+))?(?:\.\d+)?");
            if (!number.Success)
            {
                return 0.005;
            }

            return number.Groups[2].Success ? 0.0254 * double.Parse(number.Groups[1].Value) / double.Parse(number.Groups[2].Value)
                : double.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture) / 1000;
        }

        /// <summary>
        /// SolidWorks takes a hole's size from its standard's tables. This stub ignores the
        /// standard, fastener type, end type, thread class and value1 to value12. Unless diameter
        /// is positive, it reads the diameter from the numbers in sSSize: "M6" gives 6/1000 =
        /// 0.006, "1/4" gives 0.0254 × 1/4 = 0.00635, and text with no digits gives 0.005.
        /// </summary>
        public Feature HoleWizard5(int genericHoleType, int standardIndex, int fastenerTypeIndex, string sSSize, short endType, double diameter, double depth, double length, double value1, double value2, double value3, double value4, double value5, double value6, double value7, double value8, double value9, double value10, double value11, double value12, string threadClass, bool revDir, bool featureScope, bool autoSelect, bool assemblyFeatureScope, bool autoSelectComponents, bool propagateFeatureToParts)
        {
            var targets = Selection.Where(s => PlaneOf(s.Item) != null).ToList();
            if (targets.Count == 0 || Bodies.Count == 0)
            {
                return null;
            }

            double r = (diameter > 0 ? diameter : SizeDiameter(sSSize)) / 2;
            var feature = AddFeature(NextName(string.IsNullOrWhiteSpace(sSSize) ? "Hole" : sSSize.Trim() + " Hole"), "HoleWzd");
            foreach (var target in targets)
            {
                var plane = PlaneOf(target.Item);
                double[] at = target.Point != null && target.Point.Any(c => c != 0) ? target.Point : (target.Item as FaceImpl)?.Point ?? plane.O;
                double[] down = V.Mul(plane.N, revDir ? 1 : -1);
                if (Reach(new Frame(at, Perpendicular(down), V.Cross(down, Perpendicular(down))), 1) <= 0)
                {
                    down = V.Mul(down, -1);
                }

                var frame = new Frame(at, Perpendicular(down), V.Cross(down, Perpendicular(down)));
                double reach = Reach(frame, 1);
                double holeDepth = depth > 0 ? depth : reach > 0 ? reach : 2 * r;
                var body = TargetBody(feature, true, true, V.Box(new[] { V.Sub(at, new[] { r, r, r }), V.Add(V.Add(at, V.Mul(down, holeDepth)), new[] { r, r, r }) }));
                double[] bottom = V.Add(at, V.Mul(down, holeDepth));
                IEnumerable<double[]> Rim(double z) => Enumerable.Range(0, 32).Select(i => frame.ToModel(r * Math.Cos(Math.PI * i / 16), r * Math.Sin(Math.PI * i / 16), z));
                var wall = AddFace(body, feature, "cylinder", 2 * Math.PI * r * holeDepth, Rim(0).Concat(Rim(holeDepth)));
                AddCircle(body, feature, at, down, r, frame.U, 2 * Math.PI, wall, target.Item as FaceImpl);
                var tip = depth > 0 && holeDepth < reach ? AddFace(body, feature, "cone", Math.PI * r * r / Math.Cos(Math.PI * 59 / 180), Rim(holeDepth).Concat(new[] { V.Add(bottom, V.Mul(down, r * 0.6)) })) : null;
                AddCircle(body, feature, bottom, down, r, frame.U, 2 * Math.PI, wall, tip);
                double removed = Math.Min(body.Volume, Math.PI * r * r * holeDepth);
                feature.Volume -= removed;
                body.Volume -= removed;
            }

            Selection.Clear();
            return feature;
        }

        /// <summary>
        /// Only the first selected plane or planar face and the first constraint's value, used as
        /// an offset distance, shape the new plane here. SolidWorks also applies the constraint
        /// kinds and the second and third references.
        /// </summary>
        public object InsertRefPlane(int firstConstraint, double firstConstraintAngleOrDistance, int secondConstraint, double secondConstraintAngleOrDistance, int thirdConstraint, double thirdConstraintAngleOrDistance)
        {
            var reference = PlaneOf(Selection.FirstOrDefault()?.Item);
            if (reference == null)
            {
                return null;
            }

            var feature = AddFeature(NextName("Plane"), "RefPlane");
            feature.Plane = reference.Offset((firstConstraint & 256) != 0 ? -firstConstraintAngleOrDistance : firstConstraintAngleOrDistance);
            Selection.Clear();
            return feature;
        }
    }
}
