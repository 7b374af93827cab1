using System.Collections.Generic;
using Autodesk.DesignScript.Geometry;

namespace AnalyticalAutomation.Utilities
{
    /// <summary>
    /// A plane as the equation Ax + By + Cz + D = 0.
    /// </summary>
    internal class PlaneEquation
    {
        /// <summary>
        /// The normal is taken as given, not normalized, so A, B, C and D all scale with its
        /// length. Distances must divide by sqrt(A²+B²+C²).
        /// </summary>
        public PlaneEquation(Plane plane)
        {
            A = plane.Normal.X;
            B = plane.Normal.Y;
            C = plane.Normal.Z;
            // D = -(normal · origin). For example, normal (0,0,1) and origin (0,0,5) give D = -5,
            // that is z - 5 = 0.
            D = -(A * plane.Origin.X + B * plane.Origin.Y + C * plane.Origin.Z);
        }

        public double A { get; }

        public double B { get; }

        public double C { get; }

        public double D { get; }

        private Vector Normal => Vector.ByCoordinates(A, B, C);

        /// <summary>
        /// The line where the two planes meet, one unit long from its point nearest to the origin; null for parallel planes.
        /// </summary>
        public Line IntersectPlane(PlaneEquation other)
        {
            Vector direction = Normal.Cross(other.Normal);
            double lengthSquared = direction.Dot(direction);
            // A zero cross product means the planes are parallel or coincident, so there is no
            // single line.
            if (lengthSquared.IsAlmostZero())
            {
                return null;
            }

            // The point satisfying both equations, in the plane through the origin normal to the line.
            Vector point = other.Normal.Cross(direction).Scale(-D).Add(direction.Cross(Normal).Scale(-other.D)).Scale(1 / lengthSquared);
            return Line.ByStartPointDirectionLength(point.AsPoint(), direction.Normalized(), 1);
        }

        public Plane AsPlane()
        {
            Vector normal = Normal;
            // The origin is the plane's point nearest the world origin, -D·n/|n|². For n = (0,0,2)
            // and D = -10 this gives (0,0,5).
            return Plane.ByOriginNormal(normal.Scale(-D / normal.Dot(normal)).AsPoint(), normal);
        }
    }

    internal static class PlaneEquationHelper
    {
        /// <summary>
        /// The equation of each plane, keyed by its index in the list.
        /// </summary>
        public static Dictionary<int, PlaneEquation> AsPlanesEquation(List<Plane> planes)
        {
            // Keys are exactly 0..Count-1. BuildPlaneIntersectionsMap indexes planes by that
            // range.
            var result = new Dictionary<int, PlaneEquation>();
            for (int i = 0; i < planes.Count; i++)
            {
                result.Add(i, new PlaneEquation(planes[i]));
            }

            return result;
        }
    }
}
