// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): polyhedral solids.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>A solid made of bodies; each body is a closed shell of planar faces whose normals point outward.
    /// A union keeps its bodies side by side (their sections by a plane are merged).</summary>
    public class Solid : Geometry
    {
        private static readonly Vector Ray = Vector.ByCoordinates(0.5773, 0.5774137, 0.5775229).Normalized();

        internal readonly List<List<Surface>> Bodies;

        internal Solid(IEnumerable<IEnumerable<Surface>> bodies) { Bodies = bodies.Select(b => b.ToList()).Where(b => b.Count > 0).ToList(); }

        /// <summary>A closed polyhedron from its faces, each given as point loops (the largest loop bounds the face, the others
        /// are holes); a face's boundary runs counter-clockwise seen from outside.</summary>
        internal static Solid ByPolygonFaces(IEnumerable<IEnumerable<IEnumerable<Point>>> faces) =>
            new Solid(new[] { faces.Select(f => Surface.ByLoops(f.Select(Surface.PolygonLoop))) });

        /// <summary>The faces of an axis-aligned box, normals outward; faces of zero extent are left out.</summary>
        internal static IEnumerable<Surface> BoxFaces(Point min, Point max)
        {
            Vector x = Vector.ByCoordinates(max.X - min.X, 0, 0), y = Vector.ByCoordinates(0, max.Y - min.Y, 0), z = Vector.ByCoordinates(0, 0, max.Z - min.Z);
            var faces = new[] { (min, y, x), (min.Add(z), x, y), (min, z, y), (min.Add(x), y, z), (min, x, z), (min.Add(y), z, x) };
            return faces.Where(f => f.Item2.Length >= Eps && f.Item3.Length >= Eps).Select(f =>
                Surface.ByPerimeterPoints(new[] { f.Item1, f.Item1.Add(f.Item2), f.Item1.Add(f.Item2).Add(f.Item3), f.Item1.Add(f.Item3) })).ToList();
        }

        /// <summary>All the bodies of the solids, in one solid (null when there is none).</summary>
        public static Solid ByUnion(IEnumerable<Solid> solids)
        {
            var list = solids?.Where(s => s != null).ToList();
            return list == null || list.Count == 0 ? null : new Solid(list.SelectMany(s => s.Bodies));
        }

        /// <summary>The centre of mass (bodies that overlap count their common volume twice).</summary>
        public Point Centroid()
        {
            if (!Faces.Any()) throw new InvalidOperationException("The solid has no volume.");
            var r = Faces.First().PerimeterCurves()[0].StartPoint;
            double volume = 0;
            var moment = Vector.ByCoordinates(0, 0, 0);
            foreach (var loop in Faces.SelectMany(f => f.Loops).Select(l => l.SelectMany(c => c.Polyline()).Select(p => Vector.ByTwoPoints(r, p)).ToList()))
                for (int i = 1; i + 1 < loop.Count; i++)
                {
                    double det = loop[0].Dot(loop[i].Cross(loop[i + 1]));
                    volume += det;
                    moment = moment.Add(loop[0].Add(loop[i]).Add(loop[i + 1]).Scale(det));
                }
            if (Math.Abs(volume) < 1e-15) throw new InvalidOperationException("The solid has no volume.");
            return r.Add(moment.Scale(1 / (4 * volume)));
        }

        private IEnumerable<Surface> Faces => Bodies.SelectMany(b => b);

        internal bool Contains(Point point) => Bodies.Any(b => BodyContains(b, point));

        /// <summary>On a face, or inside by the parity of the faces a ray crosses.</summary>
        private static bool BodyContains(List<Surface> body, Point p)
        {
            if (body.Any(f => f.ClosestTo(p).DistanceTo(p) <= Eps)) return true;
            int crossings = 0;
            foreach (var f in body)
            {
                double den = Ray.Dot(f.N);
                if (Math.Abs(den) < 1e-12) continue;
                double s = Vector.ByTwoPoints(p, f.O).Dot(f.N) / den;
                if (s > 0 && f.Region.Contains(f.ToUV(p.Add(Ray.Scale(s))))) crossings++;
            }
            return crossings % 2 == 1;
        }

        /// <summary>The section of a body by the plane through o spanned by u and v: polygons in (u, v) coordinates,
        /// counter-clockwise about u × v.</summary>
        private static List<List<P2>> Section(List<Surface> body, Point o, Vector u, Vector v)
        {
            var n = u.Cross(v);
            var edges = new List<(P2, P2)>();
            foreach (var f in body)
            {
                if (f.N.Cross(n).Length <= 1e-9) continue;
                var d = n.Cross(f.N).Normalized();
                var p0 = Kernel.PlanePlanePoint(o, n, f.O, f.N);
                foreach (var (s0, s1) in f.LineIntervals(p0, d)) edges.Add((In(p0.Add(d.Scale(s0))), In(p0.Add(d.Scale(s1)))));
            }
            return Poly2.Chain(edges, Eps);

            P2 In(Point p)
            {
                var w = Vector.ByTwoPoints(o, p);
                return new P2(w.Dot(u), w.Dot(v));
            }
        }

        /// <summary>The section of the whole solid: the bodies' sections merged.</summary>
        private List<List<P2>> MergedSection(Point o, Vector u, Vector v) =>
            Bodies.Select(b => Section(b, o, u, v)).Where(s => s.Count > 0)
                .Aggregate(new List<List<P2>>(), (all, s) => all.Count == 0 ? s : Poly2.Combine(all, s, true, Eps));

        /// <summary>The common part with a point, a plane (the section), a surface (its part inside) or a curve (its pieces inside).</summary>
        internal Geometry[] IntersectWith(Geometry other)
        {
            switch (other)
            {
                case Point p:
                    return Contains(p) ? new Geometry[] { p } : new Geometry[0];
                case Plane plane:
                    return Surface.FromPolygons(MergedSection(plane.Origin, plane.XAxis, plane.YAxis), plane.Origin, plane.XAxis, plane.YAxis).ToArray<Geometry>();
                case Surface surface when !(surface is PolySurface):
                    var section = MergedSection(surface.O, surface.U, surface.V);
                    if (section.Count == 0) section = CoplanarFaces(surface);
                    if (section.Count == 0) return new Geometry[0];
                    return Surface.FromPolygons(Poly2.Combine(section, surface.Region.Polygons(), false, Eps), surface.O, surface.U, surface.V).ToArray<Geometry>();
                case Curve curve:
                    return Kernel.Dedup(curve.Simple().SelectMany(c =>
                        Kernel.Pieces(c, Kernel.CutParameters(c, Faces.SelectMany(f => Kernel.CurveSurfaceHits(c, f))), Contains)));
                case Solid _:
                    throw new ArgumentException("The intersection of two solids is not supported.");
                default:
                    return Kernel.Intersect(other, this);
            }
        }

        /// <summary>The faces lying in the surface's plane (where the plane only touches the solid), in the surface's (u, v)
        /// coordinates, counter-clockwise about its normal.</summary>
        private List<List<P2>> CoplanarFaces(Surface surface) =>
            Faces.Where(f => f.N.Cross(surface.N).Length <= 1e-9 && Math.Abs(Vector.ByTwoPoints(surface.O, f.O).Dot(surface.N)) <= Eps)
                .Select(f => f.Region.Polygons().Select(l =>
                {
                    var loop = l.Select(q => surface.ToUV(f.FromUV(q))).ToList();
                    if (f.N.Dot(surface.N) < 0) loop.Reverse();
                    return loop;
                }).ToList())
                .Aggregate(new List<List<P2>>(), (all, s) => all.Count == 0 ? s : Poly2.Combine(all, s, true, Eps));

        internal Near NearestTo(Geometry other)
        {
            if (other is Point p) return Contains(p) ? new Near(p, p) : Near.Min(Faces.Select(f => new Near(f.ClosestTo(p), p)));
            var hits = IntersectWith(other);
            if (hits.Length > 0) return new Near(Kernel.AnyPoint(hits[0]), Kernel.AnyPoint(hits[0]));
            return Near.Min(Faces.Select(f => Kernel.Nearest(f, other)));
        }

        internal override Point ClosestTo(Point point) => Contains(point) ? point : NearestTo(point).OnFirst;

        internal override Geometry Map(Affine map) => new Solid(Bodies.Select(b => b.Select(f => (Surface)f.Map(map))));

        internal override IEnumerable<Point> SamplePoints() => Faces.SelectMany(f => f.SamplePoints());

        public override Geometry[] Explode() => Faces.ToArray<Geometry>();

        public override string ToString() => $"Solid(NumberOfFaces = {Faces.Count()})";
    }

    /// <summary>An axis-aligned box.</summary>
    public class Cuboid : Solid
    {
        internal Cuboid(Point min, Point max) : base(new[] { BoxFaces(min, max) }) { }
    }
}
