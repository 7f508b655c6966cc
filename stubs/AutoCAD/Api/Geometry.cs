// Stand-in for AutoCAD's .NET API, namespace Autodesk.AutoCAD.Geometry: points, vectors and the
// transforms the plug-in uses. Drawings here are 2D, so Matrix3d keeps a 2D affine transform.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double GetDistanceTo(Point2d point) { return Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y)); }
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double DistanceTo(Point3d point) { return GetVectorTo(point).Length; }
        public Vector3d GetVectorTo(Point3d point) { return new Vector3d(point.X - X, point.Y - Y, point.Z - Z); }
        public Point3d Add(Vector3d vector) { return new Point3d(X + vector.X, Y + vector.Y, Z + vector.Z); }
        /// <summary>
        /// Only the 2D part of the transform applies and Z passes through unchanged, unlike
        /// AutoCAD, whose Matrix3d is a full 3D transform that can change Z.
        /// </summary>
        public Point3d TransformBy(Matrix3d m) { return new Point3d(m.A * X + m.B * Y + m.Tx, m.C * X + m.D * Y + m.Ty, Z); }
        public bool IsEqualTo(Point3d point) { return DistanceTo(point) < 1e-9; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct Scale3d
    {
        public Scale3d(double factor) { X = Y = Z = factor; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class Line3d
    {
        public Line3d(Point3d point1, Point3d point2) { StartPoint = point1; EndPoint = point2; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
    }

    /// <summary>x' = A x + B y + Tx, y' = C x + D y + Ty.</summary>
    public struct Matrix3d
    {
        internal double A, B, C, D, Tx, Ty;

        /// <summary>
        /// The vector's Z is dropped, whereas AutoCAD's displacement also moves points along Z.
        /// </summary>
        public static Matrix3d Displacement(Vector3d vector) { return new Matrix3d { A = 1, D = 1, Tx = vector.X, Ty = vector.Y }; }

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            // Only the sign of the axis's Z counts, so any axis acts as plus or minus Z; AutoCAD
            // rotates about the given 3D axis.
            double cos = Math.Cos(angle), sin = Math.Sin(angle) * Math.Sign(axis.Z == 0 ? 1 : axis.Z);
            return Around(new Matrix3d { A = cos, B = -sin, C = sin, D = cos }, center);
        }

        /// <summary>
        /// Z is not scaled, whereas AutoCAD's Scaling scales all three coordinates.
        /// </summary>
        public static Matrix3d Scaling(double scaleAll, Point3d center) { return Around(new Matrix3d { A = scaleAll, D = scaleAll }, center); }

        public static Matrix3d Mirroring(Line3d line)
        {
            double angle = Math.Atan2(line.EndPoint.Y - line.StartPoint.Y, line.EndPoint.X - line.StartPoint.X);
            double cos = Math.Cos(2 * angle), sin = Math.Sin(2 * angle);
            return Around(new Matrix3d { A = cos, B = sin, C = sin, D = -cos }, line.StartPoint);
        }

        public static Matrix3d operator *(Matrix3d left, Matrix3d right) { return Multiply(left, right); }

        internal double Scale => Math.Sqrt(Math.Abs(A * D - B * C));
        internal double Angle => Math.Atan2(C, A);
        internal bool IsMirror => A * D - B * C < 0;

        private static Matrix3d Multiply(Matrix3d l, Matrix3d r)
        {
            return new Matrix3d
            {
                A = l.A * r.A + l.B * r.C, B = l.A * r.B + l.B * r.D,
                C = l.C * r.A + l.D * r.C, D = l.C * r.B + l.D * r.D,
                Tx = l.A * r.Tx + l.B * r.Ty + l.Tx, Ty = l.C * r.Tx + l.D * r.Ty + l.Ty
            };
        }

        private static Matrix3d Around(Matrix3d linear, Point3d center)
        {
            return Displacement(new Vector3d(center.X, center.Y, 0)) * linear * Displacement(new Vector3d(-center.X, -center.Y, 0));
        }
    }

    public sealed class Point2dCollection : List<Point2d>
    {
    }

    public sealed class DoubleCollection : List<double>
    {
    }
}
