// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): a small geometry kernel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>Base of every geometry: disposable, with a bounding box, distances, intersections and rigid moves.
    /// Geometry is immutable; operations return new objects.</summary>
    public abstract class Geometry : IDisposable
    {
        internal const double Eps = 1e-6;

        public BoundingBox BoundingBox => BoundingBox.ByPoints(SamplePoints());

        /// <summary>Points whose bounding box is the geometry's (ends, corners, and the axis extremes of arcs).</summary>
        internal abstract IEnumerable<Point> SamplePoints();

        /// <summary>The point of this geometry closest to a point.</summary>
        internal abstract Point ClosestTo(Point point);

        /// <summary>The image of this geometry under an affine map (a rigid move or a projection onto a plane).</summary>
        internal abstract Geometry Map(Affine map);

        /// <summary>The shortest distance between the two geometries (0 when they touch, overlap or one holds the other).</summary>
        public double DistanceTo(Geometry other) => Kernel.Nearest(this, other).Distance;

        /// <summary>The point of this geometry closest to the other geometry.</summary>
        public Point ClosestPointTo(Geometry other) => Kernel.Nearest(this, other).OnFirst;

        /// <summary>The common part: points, curves or surfaces.</summary>
        public Geometry[] Intersect(Geometry other) => Kernel.Intersect(this, other);

        public bool DoesIntersect(Geometry other) => Kernel.Nearest(this, other).Distance <= Eps;

        /// <summary>Same kind of geometry, in the same place within 1e-6.</summary>
        public bool IsAlmostEqualTo(Geometry other) => Kernel.AlmostEqual(this, other);

        /// <summary>Moves the geometry by a distance along a direction.</summary>
        public Geometry Translate(Vector direction, double distance) => Map(Affine.Translation(direction.Normalized().Scale(distance)));

        /// <summary>Rotates the geometry about an axis through a point, by an angle in degrees (right-hand rule).</summary>
        public Geometry Rotate(Point origin, Vector axis, double degrees) => Map(Affine.Rotation(origin, axis, degrees));

        /// <summary>The parts of the geometry: curves of a poly-curve, faces of a poly-surface or solid, else the geometry itself.</summary>
        public virtual Geometry[] Explode() => new[] { this };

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

        /// <summary>The box as a solid (a flat box keeps only its non-degenerate faces).</summary>
        public Cuboid ToCuboid() => new Cuboid(MinPoint, MaxPoint);

        public override string ToString() => $"BoundingBox(Min = {MinPoint}, Max = {MaxPoint})";
    }

    /// <summary>A corner of a surface's boundary.</summary>
    public class Vertex
    {
        internal Vertex(Point point) { PointGeometry = point; }

        public Point PointGeometry { get; }
    }
}
