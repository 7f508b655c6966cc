// Stand-in for AutoCAD's .NET API, namespace Autodesk.AutoCAD.DatabaseServices: the drawing's entities
// (lines, circles, arcs, lightweight polylines, text, mtext, aligned dimensions, block references,
// hatches, viewports) with the geometry the plug-in asks of them: transforms, lengths, offsets,
// explode and polyline join, computed for real in 2D.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }

    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Outermost = 16 }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public int ColorIndex { get; set; } = 256;
        public string Linetype { get; set; } = "ByLayer";
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public Color Color
        {
            get { return ColorIndex == 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : ColorIndex == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0) : Color.FromColorIndex(ColorMethod.ByAci, (short)ColorIndex); }
            set { ColorIndex = value.ColorMethod == ColorMethod.ByLayer ? 256 : value.ColorMethod == ColorMethod.ByBlock ? 0 : value.ColorIndex; }
        }

        public void SetDatabaseDefaults() { SetDatabaseDefaults(HostApplicationServices.WorkingDatabase); }

        /// <summary>
        /// In this stub, SetDatabaseDefaults copies only the current layer from the database and
        /// forces color, linetype and lineweight to ByLayer. AutoCAD also applies the database's
        /// current color, linetype, lineweight and other entity defaults.
        /// </summary>
        public void SetDatabaseDefaults(Database database)
        {
            Layer = ((LayerTableRecord)database.Clayer.Target).Name;
            ColorIndex = 256;
            Linetype = "ByLayer";
            LineWeight = LineWeight.ByLayer;
        }

        public void SetPropertiesFrom(Entity entity)
        {
            Layer = entity.Layer;
            ColorIndex = entity.ColorIndex;
            Linetype = entity.Linetype;
            LineWeight = entity.LineWeight;
        }

        public abstract void TransformBy(Matrix3d transform);

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            Entity copy = (Entity)Clone();
            copy.TransformBy(transform);
            return copy;
        }

        public virtual void Explode(DBObjectCollection entitySet)
        {
            throw new Runtime.Exception(ErrorStatus.NotApplicable, DxfName + " cannot be exploded");
        }

        internal void WriteDxf(Action<int, object> g)
        {
            g(0, DxfName); g(5, Handle); g(8, Layer);
            if (ColorIndex != 256) g(62, ColorIndex);
            if (!string.Equals(Linetype, "ByLayer", StringComparison.OrdinalIgnoreCase)) g(6, Linetype);
            if (LineWeight != LineWeight.ByLayer) g(370, (int)LineWeight);
            WriteGeometry(g);
        }

        internal abstract void WriteGeometry(Action<int, object> g);

        internal static void Dxf(Action<int, object> g, int code, Point3d point)
        {
            g(code, point.X); g(code + 10, point.Y); g(code + 20, point.Z);
        }

        internal static double AngleOf(Point3d center, Point3d point) { return Math.Atan2(point.Y - center.Y, point.X - center.X); }

        internal static Point3d Polar(Point3d center, double angle, double radius) { return new Point3d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle), center.Z); }

        internal static double Degrees(double radians) { return radians * 180.0 / Math.PI; }
    }

    public abstract class Curve : Entity
    {
        public abstract Point3d StartPoint { get; set; }
        public abstract Point3d EndPoint { get; set; }
        public virtual double StartParam => 0;
        public abstract double EndParam { get; }
        public bool Closed => IsClosedCurve;
        internal virtual bool IsClosedCurve => false;

        public abstract double GetDistanceAtParameter(double value);

        public abstract DBObjectCollection GetOffsetCurves(double offsetDist);
    }

    public sealed class Line : Curve
    {
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        public override Point3d StartPoint { get; set; }
        public override Point3d EndPoint { get; set; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public override double EndParam => Length;
        internal override string DxfName => "LINE";

        public override double GetDistanceAtParameter(double value) { return value; }

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }

        /// <summary>A positive distance offsets to the right of the line's direction.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            Vector3d direction = StartPoint.GetVectorTo(EndPoint);
            Vector3d shift = new Vector3d(direction.Y / direction.Length * offsetDist, -direction.X / direction.Length * offsetDist, 0);
            return new DBObjectCollection { new Line(StartPoint.Add(shift), EndPoint.Add(shift)) };
        }

        internal override void WriteGeometry(Action<int, object> g) { Dxf(g, 10, StartPoint); Dxf(g, 11, EndPoint); }
    }

    public sealed class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal argument is ignored here, so every circle lies in a plane parallel to XY. In
        /// AutoCAD, the normal sets the circle's plane.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public override Point3d StartPoint { get { return Polar(Center, 0, Radius); } set { throw new NotSupportedException(); } }
        public override Point3d EndPoint { get { return StartPoint; } set { throw new NotSupportedException(); } }
        public override double EndParam => 2 * Math.PI;
        internal override bool IsClosedCurve => true;
        internal override string DxfName => "CIRCLE";

        public override double GetDistanceAtParameter(double value) { return Radius * value; }

        public override void TransformBy(Matrix3d transform)
        {
            Center = Center.TransformBy(transform);
            Radius *= transform.Scale;
        }

        /// <summary>A positive distance offsets outwards.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (Radius + offsetDist <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "offset collapses the circle");
            return new DBObjectCollection { new Circle(Center, Vector3d.ZAxis, Radius + offsetDist) };
        }

        internal override void WriteGeometry(Action<int, object> g) { Dxf(g, 10, Center); g(40, Radius); }
    }

    public sealed class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle { get { double sweep = (EndAngle - StartAngle) % (2 * Math.PI); return sweep <= 0 ? sweep + 2 * Math.PI : sweep; } }
        public override Point3d StartPoint { get { return Polar(Center, StartAngle, Radius); } set { throw new NotSupportedException(); } }
        public override Point3d EndPoint { get { return Polar(Center, EndAngle, Radius); } set { throw new NotSupportedException(); } }
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + TotalAngle;
        internal override string DxfName => "ARC";

        public override double GetDistanceAtParameter(double value) { return Radius * (value - StartAngle); }

        public override void TransformBy(Matrix3d transform)
        {
            Point3d start = StartPoint.TransformBy(transform), end = EndPoint.TransformBy(transform);
            Center = Center.TransformBy(transform);
            Radius *= transform.Scale;
            StartAngle = AngleOf(Center, transform.IsMirror ? end : start);
            EndAngle = AngleOf(Center, transform.IsMirror ? start : end);
        }

        /// <summary>A positive distance offsets outwards.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (Radius + offsetDist <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "offset collapses the arc");
            return new DBObjectCollection { new Arc(Center, Radius + offsetDist, StartAngle, EndAngle) };
        }

        internal override void WriteGeometry(Action<int, object> g) { Dxf(g, 10, Center); g(40, Radius); g(50, Degrees(StartAngle)); g(51, Degrees(EndAngle)); }
    }

    public sealed class Polyline : Curve
    {
        private List<Point2d> points = new List<Point2d>();
        private List<double> bulges = new List<double>();

        public Polyline() { }
        public int NumberOfVertices => points.Count;
        public new bool Closed { get; set; }
        public double Length => GetDistanceAtParameter(EndParam);
        public override Point3d StartPoint { get { return GetPoint3dAt(0); } set { throw new NotSupportedException(); } }
        public override Point3d EndPoint { get { return Closed ? GetPoint3dAt(0) : GetPoint3dAt(points.Count - 1); } set { throw new NotSupportedException(); } }
        public override double EndParam => Closed ? points.Count : points.Count - 1;
        internal override bool IsClosedCurve => Closed;
        internal override string DxfName => "LWPOLYLINE";

        /// <summary>
        /// The startWidth and endWidth arguments are dropped in this stub, so vertices carry no
        /// width. AutoCAD stores both widths for each vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            points.Insert(index, pt);
            bulges.Insert(index, bulge);
        }

        public void RemoveVertexAt(int index) { points.RemoveAt(index); bulges.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) { return points[index]; }
        public Point3d GetPoint3dAt(int index) { return new Point3d(points[index].X, points[index].Y, 0); }

        public override double GetDistanceAtParameter(double value)
        {
            double length = 0;
            for (int i = 0; i < (int)Math.Ceiling(value); i++)
            {
                length += SegmentLength(i) * Math.Min(1, value - i);
            }
            return length;
        }

        public override object Clone()
        {
            Polyline copy = (Polyline)base.Clone();
            copy.points = new List<Point2d>(points);
            copy.bulges = new List<double>(bulges);
            return copy;
        }

        public override void TransformBy(Matrix3d transform)
        {
            points = points.Select(p => { Point3d t = new Point3d(p.X, p.Y, 0).TransformBy(transform); return new Point2d(t.X, t.Y); }).ToList();
            if (transform.IsMirror) bulges = bulges.Select(b => -b).ToList();
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < EndParam; i++)
            {
                Point3d a = GetPoint3dAt(i), b = GetPoint3dAt((i + 1) % points.Count);
                Curve segment = bulges[i] == 0 ? (Curve)new Line(a, b) : ArcFromBulge(a, b, bulges[i]);
                segment.SetPropertiesFrom(this);
                entitySet.Add(segment);
            }
        }

        /// <summary>Offsets each segment to the right (positive distance) and meets neighbours at their intersection.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            int n = points.Count, segments = (int)EndParam;
            Point2d[][] lines = new Point2d[segments][];
            for (int i = 0; i < segments; i++)
            {
                Point2d a = points[i], b = points[(i + 1) % n];
                double length = a.GetDistanceTo(b), dx = (b.Y - a.Y) / length * offsetDist, dy = -(b.X - a.X) / length * offsetDist;
                lines[i] = new[] { new Point2d(a.X + dx, a.Y + dy), new Point2d(b.X + dx, b.Y + dy) };
            }
            Polyline result = new Polyline { Closed = Closed };
            for (int i = 0; i < n; i++)
            {
                Point2d vertex;
                if (!Closed && i == 0) vertex = lines[0][0];
                else if (!Closed && i == n - 1) vertex = lines[segments - 1][1];
                else vertex = Intersect(lines[(i - 1 + segments) % segments], lines[i % segments]);
                result.AddVertexAt(i, vertex, bulges[i], 0, 0);
            }
            return new DBObjectCollection { result };
        }

        /// <summary>Joins the lines, arcs and open polylines that meet this polyline's ends; returns the joined indices.</summary>
        public int[] JoinEntities(Entity[] otherEntities)
        {
            List<int> joined = new List<int>();
            for (bool progress = true; progress && !Closed;)
            {
                progress = false;
                for (int i = 0; i < otherEntities.Length; i++)
                {
                    List<Point2d> p; List<double> b;
                    if (joined.Contains(i) || !Vertices(otherEntities[i], out p, out b)) continue;
                    if (!Near(points.Last(), p[0]) && !Near(points[0], p.Last())) { p.Reverse(); b.Reverse(); b = b.Skip(1).Select(x => -x).Concat(new[] { 0.0 }).ToList(); }
                    if (Near(points.Last(), p[0])) { bulges[bulges.Count - 1] = b[0]; points.AddRange(p.Skip(1)); bulges.AddRange(b.Skip(1)); }
                    else if (Near(points[0], p.Last())) { points.InsertRange(0, p.Take(p.Count - 1)); bulges.InsertRange(0, b.Take(b.Count - 1)); }
                    else continue;
                    joined.Add(i);
                    progress = true;
                    if (points.Count > 2 && Near(points[0], points.Last())) { RemoveVertexAt(points.Count - 1); Closed = true; break; }
                }
            }
            return joined.ToArray();
        }

        internal override void WriteGeometry(Action<int, object> g)
        {
            g(90, points.Count); g(70, Closed ? 1 : 0);
            for (int i = 0; i < points.Count; i++)
            {
                g(10, points[i].X); g(20, points[i].Y);
                if (bulges[i] != 0) g(42, bulges[i]);
            }
        }

        internal static Arc ArcFromBulge(Point3d a, Point3d b, double bulge)
        {
            double theta = 4 * Math.Atan(bulge), chord = a.DistanceTo(b), radius = Math.Abs(chord / (2 * Math.Sin(theta / 2)));
            double toCenter = chord / 2 / Math.Tan(theta / 2);
            Point3d center = new Point3d((a.X + b.X) / 2 - (b.Y - a.Y) / chord * toCenter, (a.Y + b.Y) / 2 + (b.X - a.X) / chord * toCenter, 0);
            return bulge > 0 ? new Arc(center, radius, AngleOf(center, a), AngleOf(center, b)) : new Arc(center, radius, AngleOf(center, b), AngleOf(center, a));
        }

        private double SegmentLength(int i)
        {
            double chord = points[i].GetDistanceTo(points[(i + 1) % points.Count]), theta = 4 * Math.Atan(bulges[i]);
            return bulges[i] == 0 ? chord : Math.Abs(chord / (2 * Math.Sin(theta / 2)) * theta);
        }

        private static bool Vertices(Entity entity, out List<Point2d> p, out List<double> b)
        {
            p = new List<Point2d>(); b = new List<double>();
            if (entity is Line line) { p.Add(To2d(line.StartPoint)); p.Add(To2d(line.EndPoint)); b.Add(0); b.Add(0); }
            else if (entity is Arc arc) { p.Add(To2d(arc.StartPoint)); p.Add(To2d(arc.EndPoint)); b.Add(Math.Tan(arc.TotalAngle / 4)); b.Add(0); }
            else if (entity is Polyline polyline && !polyline.Closed) { p.AddRange(polyline.points); b.AddRange(polyline.bulges); }
            return p.Count > 0;
        }

        private static Point2d To2d(Point3d point) { return new Point2d(point.X, point.Y); }
        private static bool Near(Point2d a, Point2d b) { return a.GetDistanceTo(b) < 1e-6; }

        private static Point2d Intersect(Point2d[] first, Point2d[] second)
        {
            double d1x = first[1].X - first[0].X, d1y = first[1].Y - first[0].Y, d2x = second[1].X - second[0].X, d2y = second[1].Y - second[0].Y;
            double cross = d1x * d2y - d1y * d2x;
            if (Math.Abs(cross) < 1e-12) return first[1];
            double t = ((second[0].X - first[0].X) * d2y - (second[0].Y - first[0].Y) * d2x) / cross;
            return new Point2d(first[0].X + t * d1x, first[0].Y + t * d1y);
        }
    }

    public sealed class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = string.Empty;
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        internal override string DxfName => "TEXT";

        public override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            Height *= transform.Scale;
            Rotation += transform.Angle;
        }

        internal override void WriteGeometry(Action<int, object> g) { Dxf(g, 10, Position); g(40, Height); g(1, TextString); g(50, Degrees(Rotation)); }
    }

    public sealed class MText : Entity
    {
        public Point3d Location { get; set; }
        public string Contents { get; set; } = string.Empty;
        /// <summary>
        /// In this stub, Text only turns each \P paragraph code into a newline and leaves any other
        /// formatting codes in place. AutoCAD's Text returns the contents with formatting codes
        /// removed.
        /// </summary>
        public string Text => Contents.Replace("\\P", Environment.NewLine);
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        internal override string DxfName => "MTEXT";

        public override void TransformBy(Matrix3d transform)
        {
            Location = Location.TransformBy(transform);
            TextHeight *= transform.Scale;
            Width *= transform.Scale;
            Rotation += transform.Angle;
        }

        internal override void WriteGeometry(Action<int, object> g) { Dxf(g, 10, Location); g(40, TextHeight); g(41, Width); g(71, (int)Attachment); g(1, Contents); g(50, Degrees(Rotation)); }
    }

    public abstract class Dimension : Entity
    {
        public ObjectId DimensionStyle { get; set; }
        public string DimensionText { get; set; } = string.Empty;
        public abstract double Measurement { get; }
    }

    public sealed class AlignedDimension : Dimension
    {
        public AlignedDimension() { }

        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        {
            XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText ?? string.Empty; DimensionStyle = dimStyle;
        }

        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public override double Measurement => XLine1Point.DistanceTo(XLine2Point);
        internal override string DxfName => "DIMENSION";

        public override void TransformBy(Matrix3d transform)
        {
            XLine1Point = XLine1Point.TransformBy(transform); XLine2Point = XLine2Point.TransformBy(transform); DimLinePoint = DimLinePoint.TransformBy(transform);
        }

        internal override void WriteGeometry(Action<int, object> g)
        {
            Dxf(g, 10, DimLinePoint); g(1, DimensionText); g(70, 1); g(3, ((SymbolTableRecord)DimensionStyle.Target)?.Name ?? "ISO-25"); Dxf(g, 13, XLine1Point); Dxf(g, 14, XLine2Point);
        }
    }

    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public ObjectId BlockTableRecord { get; set; }
        public string Name => ((BlockTableRecord)BlockTableRecord.Target).Name;
        internal override string DxfName => "INSERT";

        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = ((BlockTableRecord)BlockTableRecord.Target).Origin;
                // Only ScaleFactors.X enters this matrix, so the Y and Z factors are ignored.
                // AutoCAD builds the block transform from all three scale factors.
                return Matrix3d.Displacement(new Vector3d(Position.X, Position.Y, 0)) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) *
                    Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin) * Matrix3d.Displacement(new Vector3d(-origin.X, -origin.Y, 0));
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            Rotation += transform.Angle;
            // All three scale factors are rebuilt from the X factor alone, so a non-uniform scale
            // becomes uniform after any transform. AutoCAD keeps separate X, Y and Z factors.
            ScaleFactors = new Scale3d(ScaleFactors.X * transform.Scale);
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (Entity entity in ((BlockTableRecord)BlockTableRecord.Target).Entities)
            {
                entitySet.Add(entity.GetTransformedCopy(BlockTransform));
            }
        }

        internal override void WriteGeometry(Action<int, object> g) { g(2, Name); Dxf(g, 10, Position); g(41, ScaleFactors.X); g(42, ScaleFactors.Y); g(43, ScaleFactors.Z); g(50, Degrees(Rotation)); }
    }

    public sealed class Hatch : Entity
    {
        private List<Point2dCollection> loops = new List<Point2dCollection>();

        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        internal override string DxfName => "HATCH";

        /// <summary>Area of the loops' outlines (straight edges).</summary>
        public double Area => loops.Sum(loop => Math.Abs(Enumerable.Range(0, loop.Count).Sum(i => loop[i].X * loop[(i + 1) % loop.Count].Y - loop[(i + 1) % loop.Count].X * loop[i].Y)) / 2);

        public void SetHatchPattern(HatchPatternType patType, string patName) { PatternType = patType; PatternName = patName; }

        /// <summary>
        /// The loopType and bulges arguments are ignored here, so every loop is stored as straight
        /// edges. AutoCAD keeps the loop type and the bulges on each edge.
        /// </summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            Point2dCollection loop = new Point2dCollection();
            loop.AddRange(vertices);
            if (loop.Count > 1 && loop[0].GetDistanceTo(loop[loop.Count - 1]) < 1e-9) loop.RemoveAt(loop.Count - 1);
            loops.Add(loop);
        }

        /// <summary>
        /// In this stub, EvaluateHatch does nothing. AutoCAD computes the hatch pattern lines or
        /// solid fill from the loops.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        public override object Clone()
        {
            Hatch copy = (Hatch)base.Clone();
            copy.loops = loops.Select(l => { Point2dCollection c = new Point2dCollection(); c.AddRange(l); return c; }).ToList();
            return copy;
        }

        public override void TransformBy(Matrix3d transform)
        {
            foreach (Point2dCollection loop in loops)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    Point3d p = new Point3d(loop[i].X, loop[i].Y, 0).TransformBy(transform);
                    loop[i] = new Point2d(p.X, p.Y);
                }
            }
            PatternScale *= transform.Scale;
            PatternAngle += transform.Angle;
        }

        internal override void WriteGeometry(Action<int, object> g)
        {
            g(10, 0.0); g(20, 0.0); g(30, 0.0); g(2, PatternName); g(70, PatternName == "SOLID" ? 1 : 0); g(71, 0); g(91, loops.Count);
            foreach (Point2dCollection loop in loops)
            {
                g(92, 2); g(72, 0); g(73, 1); g(93, loop.Count);
                foreach (Point2d p in loop) { g(10, p.X); g(20, p.Y); }
                g(97, 0);
            }
            g(75, 0); g(76, (int)PatternType); g(52, Degrees(PatternAngle)); g(41, PatternScale); g(98, 0);
        }
    }

    public sealed class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 1;
        public bool Locked { get; set; }
        public bool On { get; set; }
        public double CustomScale { get { return Height / ViewHeight; } set { ViewHeight = Height / value; } }
        internal override string DxfName => "VIEWPORT";

        public override void TransformBy(Matrix3d transform)
        {
            CenterPoint = CenterPoint.TransformBy(transform);
            Width *= transform.Scale;
            Height *= transform.Scale;
        }

        internal override void WriteGeometry(Action<int, object> g) { Dxf(g, 10, CenterPoint); g(40, Width); g(41, Height); g(12, ViewCenter.X); g(22, ViewCenter.Y); g(45, ViewHeight); }
    }
}
