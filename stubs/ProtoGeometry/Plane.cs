// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): planes.
using System;
using System.Collections.Generic;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>An unbounded plane with an origin and orthonormal axes (XAxis × YAxis = Normal).</summary>
    public class Plane : Geometry
    {
        public Point Origin { get; }
        public Vector Normal { get; }
        public Vector XAxis { get; }
        public Vector YAxis { get; }

        private Plane(Point origin, Vector normal, Vector xAxis = null)
        {
            if (normal.Length < 1e-12) throw new ArgumentException("A plane needs a non-zero normal.");
            Origin = origin;
            Normal = normal.Normalized();
            var x = xAxis ?? (Math.Abs(Normal.Z) > 0.9 ? Vector.XAxis() : Vector.ZAxis().Cross(Normal));
            XAxis = x.Subtract(Normal.Scale(x.Dot(Normal))).Normalized();
            YAxis = Normal.Cross(XAxis).Normalized();
        }

        public static Plane ByOriginNormal(Point origin, Vector normal) => new Plane(origin, normal);
        public static Plane XY() => new Plane(Point.Origin(), Vector.ZAxis());

        /// <summary>The plane through three points; the first is the origin, the X axis points to the second.</summary>
        public static Plane ByThreePoints(Point p1, Point p2, Point p3)
        {
            Vector a = Vector.ByTwoPoints(p1, p2), b = Vector.ByTwoPoints(p1, p3);
            if (a.Cross(b).Length <= 1e-9 * a.Length * b.Length || a.Length < Eps || b.Length < Eps)
                throw new ArgumentException("The points are collinear: they do not define a plane.");
            return new Plane(p1, a.Cross(b), a);
        }

        /// <summary>The plane with the given X axis; the Y axis is made perpendicular to it in the plane of the two.</summary>
        public static Plane ByOriginXAxisYAxis(Point origin, Vector xAxis, Vector yAxis)
        {
            if (xAxis.Cross(yAxis).Length <= 1e-12 * xAxis.Length * yAxis.Length || xAxis.Length < 1e-12)
                throw new ArgumentException("The axes are parallel: they do not define a plane.");
            return new Plane(origin, xAxis.Cross(yAxis), xAxis);
        }

        internal double SignedDistance(Point point) => Vector.ByTwoPoints(Origin, point).Dot(Normal);

        internal Point Project(Point point) => point.Subtract(Normal.Scale(SignedDistance(point)));

        internal override IEnumerable<Point> SamplePoints() { yield return Origin; }

        internal override Point ClosestTo(Point point) => Project(point);

        internal override Geometry Map(Affine map) => new Plane(map.Apply(Origin), map.Apply(XAxis).Cross(map.Apply(YAxis)), map.Apply(XAxis));

        public override string ToString() => $"Plane(Origin = {Origin}, Normal = {Normal})";
    }
}
