/*
 * Treats Dynamo points as equal when IsAlmostEqualTo holds; a constant hash code sends every point
 * to one bucket, so hashed collections fall back to Equals.
 */
using System.Collections.Generic;
using Autodesk.DesignScript.Geometry;

namespace AnalyticalAutomation.Utilities
{
    internal class PointEqualityComparer : IEqualityComparer<Point>
    {
        public bool Equals(Point x, Point y)
        {
            return x.IsAlmostEqualTo(y);
        }

        public int GetHashCode(Point obj)
        {
            return 0;
        }
    }
}
