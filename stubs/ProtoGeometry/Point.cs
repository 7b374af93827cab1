// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): points and vectors.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.DesignScript.Geometry
{
    public class Point : Geometry
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        protected Point(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Point ByCoordinates(double x, double y, double z = 0) => new Point(x, y, z);

        public static Point Origin() => new Point(0, 0, 0);

        public Vector AsVector() => Vector.ByCoordinates(X, Y, Z);

        public Point Add(Vector v) => new Point(X + v.X, Y + v.Y, Z + v.Z);

        public Point Subtract(Vector v) => new Point(X - v.X, Y - v.Y, Z - v.Z);

        public double DistanceTo(Point other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));

        public bool IsAlmostEqualTo(Point other) => DistanceTo(other) < Eps;

        internal override IEnumerable<Point> SamplePoints() { yield return this; }

        internal override Point ClosestTo(Point point) => this;

        internal override Geometry Map(Affine map) => map.Apply(this);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Point(X = {0:0.000}, Y = {1:0.000}, Z = {2:0.000})", X, Y, Z);
    }

    public class Vector : IDisposable
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        private Vector(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector ByCoordinates(double x, double y, double z = 0) => new Vector(x, y, z);
        public static Vector ByTwoPoints(Point start, Point end) => new Vector(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
        public static Vector XAxis() => new Vector(1, 0, 0);
        public static Vector YAxis() => new Vector(0, 1, 0);
        public static Vector ZAxis() => new Vector(0, 0, 1);

        public Vector Normalized()
        {
            double l = Length;
            return l < Geometry.Eps ? this : new Vector(X / l, Y / l, Z / l);
        }

        public Vector Add(Vector v) => new Vector(X + v.X, Y + v.Y, Z + v.Z);
        public Vector Subtract(Vector v) => new Vector(X - v.X, Y - v.Y, Z - v.Z);
        public Vector Scale(double f) => new Vector(X * f, Y * f, Z * f);
        public Vector Reverse() => new Vector(-X, -Y, -Z);
        public double Dot(Vector v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector Cross(Vector v) => new Vector(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Point AsPoint() => Point.ByCoordinates(X, Y, Z);

        /// <summary>The angle to another vector, in degrees (0..180).</summary>
        public double AngleWithVector(Vector v)
        {
            double c = Dot(v) / (Length * v.Length);
            return Math.Acos(Math.Max(-1, Math.Min(1, c))) * 180 / Math.PI;
        }

        /// <summary>The vector rotated about an axis by an angle in degrees (right-hand rule).</summary>
        public Vector Rotate(Vector axis, double degrees) => Affine.Rotation(Point.Origin(), axis, degrees).Apply(this);

        public bool IsParallel(Vector v) => Cross(v).Length <= Geometry.Eps * Length * v.Length;

        public bool IsAlmostEqualTo(Vector v) => Subtract(v).Length < Geometry.Eps;

        /// <summary>
        /// Disposing does nothing in this stub. In ProtoGeometry, Dispose releases the geometry's
        /// underlying kernel object.
        /// </summary>
        public void Dispose() { }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Vector(X = {0:0.000}, Y = {1:0.000}, Z = {2:0.000})", X, Y, Z);
    }
}
