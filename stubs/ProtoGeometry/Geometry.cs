// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): a small geometry kernel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>Base of every geometry: disposable, with a bounding box.</summary>
    public abstract class Geometry : IDisposable
    {
        internal const double Eps = 1e-6;

        public BoundingBox BoundingBox => BoundingBox.ByPoints(SamplePoints());

        internal abstract IEnumerable<Point> SamplePoints();

        public virtual void Dispose() { }
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }

        private UV(double u, double v) { U = u; V = v; }

        public static UV ByCoordinates(double u = 0, double v = 0) => new UV(u, v);
    }

    public class BoundingBox
    {
        public Point MinPoint { get; }
        public Point MaxPoint { get; }

        private BoundingBox(Point min, Point max) { MinPoint = min; MaxPoint = max; }

        public static BoundingBox ByCorners(Point min, Point max) => new BoundingBox(
            Point.ByCoordinates(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z)),
            Point.ByCoordinates(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z)));

        internal static BoundingBox ByPoints(IEnumerable<Point> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return null;
            return new BoundingBox(
                Point.ByCoordinates(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Point.ByCoordinates(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)));
        }

        public static BoundingBox ByGeometry(IEnumerable<Geometry> geometry)
        {
            if (geometry == null) return null;
            return ByPoints(geometry.Where(g => g != null).SelectMany(g => g.SamplePoints()));
        }

        public static BoundingBox ByGeometry(Geometry geometry) => ByGeometry(new[] { geometry });

        public bool Contains(Point point) =>
            point.X >= MinPoint.X - Geometry.Eps && point.X <= MaxPoint.X + Geometry.Eps &&
            point.Y >= MinPoint.Y - Geometry.Eps && point.Y <= MaxPoint.Y + Geometry.Eps &&
            point.Z >= MinPoint.Z - Geometry.Eps && point.Z <= MaxPoint.Z + Geometry.Eps;

        public bool Intersects(BoundingBox other) =>
            MinPoint.X <= other.MaxPoint.X + Geometry.Eps && other.MinPoint.X <= MaxPoint.X + Geometry.Eps &&
            MinPoint.Y <= other.MaxPoint.Y + Geometry.Eps && other.MinPoint.Y <= MaxPoint.Y + Geometry.Eps &&
            MinPoint.Z <= other.MaxPoint.Z + Geometry.Eps && other.MinPoint.Z <= MaxPoint.Z + Geometry.Eps;

        public override string ToString() => $"BoundingBox(Min = {MinPoint}, Max = {MaxPoint})";
    }
}
