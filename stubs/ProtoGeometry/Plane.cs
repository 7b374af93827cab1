// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): planes.
using System.Collections.Generic;

namespace Autodesk.DesignScript.Geometry
{
    public class Plane : Geometry
    {
        public Point Origin { get; }
        public Vector Normal { get; }
        public Vector XAxis { get; }
        public Vector YAxis { get; }

        private Plane(Point origin, Vector normal)
        {
            Origin = origin;
            Normal = normal.Normalized();
            XAxis = System.Math.Abs(Normal.Z) > 0.9 ? Vector.XAxis() : Vector.ZAxis().Cross(Normal).Normalized();
            YAxis = Normal.Cross(XAxis).Normalized();
        }

        public static Plane ByOriginNormal(Point origin, Vector normal) => new Plane(origin, normal);
        public static Plane XY() => new Plane(Point.Origin(), Vector.ZAxis());
        public static Plane XZ() => new Plane(Point.Origin(), Vector.YAxis());
        public static Plane YZ() => new Plane(Point.Origin(), Vector.XAxis());

        internal override IEnumerable<Point> SamplePoints() { yield return Origin; }

        public override string ToString() => $"Plane(Origin = {Origin}, Normal = {Normal})";
    }
}
