// Stand-in for the Revit API (Autodesk.Revit.DB): points, vectors and bounding boxes in internal feet.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ() : this(0, 0, 0) { }

        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>
        /// Any index other than 0 or 1 gives Z in this stub, unlike Revit, which throws for an
        /// index outside 0 to 2.
        /// </summary>
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? this : new XYZ(X / l, Y / l, Z / l); }
        public XYZ Add(XYZ v) => new XYZ(X + v.X, Y + v.Y, Z + v.Z);
        public XYZ Subtract(XYZ v) => new XYZ(X - v.X, Y - v.Y, Z - v.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double DistanceTo(XYZ p) => Subtract(p).GetLength();
        public bool IsAlmostEqualTo(XYZ p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(XYZ p, double tolerance) => DistanceTo(p) <= tolerance;
        public bool IsZeroLength() => GetLength() < 1e-12;

        /// <summary>The angle from this vector to another, both projected on the plane of the normal, counterclockwise around the normal, between 0 and 2 pi.</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            var n = normal.Normalize();
            var a = this - n * DotProduct(n);
            var b = right - n * right.DotProduct(n);
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(n), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Multiply(1 / f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000}, {1:0.000000}, {2:0.000000})", X, Y, Z);
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }

        public UV() : this(0, 0) { }

        public UV(double u, double v) { U = u; V = v; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public bool Enabled { get; set; } = true;

        /// <summary>Maps the box's coordinates to model coordinates; the document's boxes are in model coordinates.</summary>
        public Transform Transform { get; set; } = Transform.Identity;

        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> points)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (var p in points)
            {
                any = true;
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
            return any ? new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) } : null;
        }
    }
}
