// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): planar surfaces with holes, poly-surfaces.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>A planar surface: an outer boundary loop and hole loops made of lines, arcs and ellipse arcs.
    /// The outer loop runs counter-clockwise about the normal, the holes clockwise. The parameters (u, v) span the
    /// rectangle around the outer loop along TangentAtUParameter U and TangentAtVParameter V = normal × U (so U × V is
    /// the normal). U runs along the line of steepest slope, downhill when the normal points up and uphill when it points
    /// down (so turning U about V by its angle to the vertical makes the surface vertical); it is X on a horizontal surface.</summary>
    public class Surface : Geometry
    {
        private readonly List<List<Curve>> loops;
        internal readonly Point O;
        internal readonly Vector U, V, N;
        private readonly double u0, u1, v0, v1;
        private Region region;

        internal Surface() { }

        private Surface(List<List<Curve>> loops)
        {
            if (loops.Count == 0 || loops.Any(l => l.Count == 0)) throw new ArgumentException("A surface needs a closed boundary.");
            // The loop with the largest area is the outer boundary; it gives the normal.
            var normals = loops.Select(l => Kernel.Newell(l.SelectMany(c => c.Polyline()).ToList())).ToList();
            int outer = Enumerable.Range(0, loops.Count).OrderByDescending(i => normals[i].Length).First();
            if (normals[outer].Length <= Eps * Eps) throw new ArgumentException("The boundary does not enclose an area.");
            N = normals[outer].Normalized();
            O = loops[outer][0].StartPoint;
            var points = loops.SelectMany(l => l.SelectMany(c => c.SamplePoints().Concat(c.Polyline()))).ToList();
            var box = BoundingBox.ByPoints(points);
            // Only planar boundaries are accepted here. Dynamo's Surface.ByPatch also fills
            // non-planar closed curves, where this stub throws "not planar".
            if (points.Any(p => Math.Abs(Vector.ByTwoPoints(O, p).Dot(N)) > Eps * Math.Max(1, box.MinPoint.DistanceTo(box.MaxPoint))))
                throw new ArgumentException("The boundary is not planar.");
            if (loops.Any(l => l[0].StartPoint.DistanceTo(l[l.Count - 1].EndPoint) > 1e-3)) throw new ArgumentException("The boundary is not closed.");

            this.loops = new List<List<Curve>> { loops[outer] };
            for (int i = 0; i < loops.Count; i++)
                if (i != outer) this.loops.Add(normals[i].Dot(N) > 0 ? Enumerable.Reverse(loops[i]).Select(c => c.Reverse()).ToList() : loops[i]);

            bool horizontal = Math.Abs(N.Z) >= 1 - 1e-9;
            var slope = (horizontal ? Vector.XAxis() : Vector.ZAxis()).Subtract(N.Scale(horizontal ? N.X : N.Z)).Normalized();
            U = !horizontal && N.Z > 1e-12 ? slope.Reverse() : slope;
            V = N.Cross(U);
            var uv = this.loops[0].SelectMany(c => new[] { 0.0, 1.0 }.Concat(c.HeightCritical(U)).Concat(c.HeightCritical(V)).Select(c.PointAtParameter))
                .Select(ToUV).ToList();
            u0 = uv.Min(p => p.X); u1 = uv.Max(p => p.X); v0 = uv.Min(p => p.Y); v1 = uv.Max(p => p.Y);
        }

        /// <summary>The surface bounded by loops of curves: the loop with the largest area is the outer boundary, the others are holes.</summary>
        internal static Surface ByLoops(IEnumerable<IEnumerable<Curve>> loops) =>
            new Surface(loops.Select(l => l.SelectMany(c => c.Simple()).ToList()).Where(l => l.Count > 0).ToList());

        /// <summary>The polygon through the points, in order (consecutive repeated points are skipped).</summary>
        public static Surface ByPerimeterPoints(IEnumerable<Point> points) => ByLoops(new[] { PolygonLoop(points) });

        /// <summary>The closed loop of lines through the points (consecutive repeated points are skipped).</summary>
        internal static List<Curve> PolygonLoop(IEnumerable<Point> points)
        {
            var list = new List<Point>();
            foreach (var p in points)
                if (list.Count == 0 || list[list.Count - 1].DistanceTo(p) >= Eps) list.Add(p);
            if (list.Count > 1 && list[0].DistanceTo(list[list.Count - 1]) < Eps) list.RemoveAt(list.Count - 1);
            if (list.Count < 3) throw new ArgumentException("A surface needs at least three distinct points.");
            return list.Select((p, i) => (Curve)Line.ByStartPointEndPoint(p, list[(i + 1) % list.Count])).ToList();
        }

        /// <summary>The surface bounded by a closed planar curve (a poly-curve, or a full circle or ellipse).</summary>
        public static Surface ByPatch(Curve closedCurve)
        {
            if (!closedCurve.IsClosed) throw new ArgumentException("The curve is not closed.");
            return ByLoops(new[] { closedCurve.Simple() });
        }

        /// <summary>This surface's plane bounded by closed poly-curves lying in it: the largest is the outer boundary, the others are holes.</summary>
        public Surface TrimWithEdgeLoops(IEnumerable<PolyCurve> loops, double tolerance = -1)
        {
            if (this is PolySurface) throw new InvalidOperationException("Trim one face of the poly-surface.");
            var list = loops.ToList();
            double tol = tolerance > 0 ? tolerance : Eps;
            if (list.Any(l => !l.IsClosed)) throw new ArgumentException("Every loop must be closed.");
            if (list.SelectMany(l => l.Polyline()).Any(p => Math.Abs(Vector.ByTwoPoints(O, p).Dot(N)) > tol))
                throw new ArgumentException("The loops do not lie on the surface.");
            return ByLoops(list.Select(l => l.Curves()));
        }

        /// <summary>Surfaces from polygons given in a plane's coordinates (outer loops counter-clockwise, holes clockwise).</summary>
        internal static List<Surface> FromPolygons(List<List<P2>> polygons, Point origin, Vector u, Vector v)
        {
            Point At(P2 q) => origin.Add(u.Scale(q.X)).Add(v.Scale(q.Y));
            return Poly2.Regions(polygons).Select(region => ByLoops(region.Select(loop =>
                loop.Select((q, i) => (Curve)Line.ByStartPointEndPoint(At(q), At(loop[(i + 1) % loop.Count])))))).ToList();
        }

        public virtual double Area => Region.Area;

        /// <summary>The edges of the outer boundary in order, then those of each hole.</summary>
        public virtual Curve[] PerimeterCurves() => loops.SelectMany(l => l).ToArray();

        /// <summary>The corners: the start points of the perimeter curves, in the same order.</summary>
        public virtual Vertex[] Vertices => DistinctPoints(PerimeterCurves().Select(c => c.StartPoint)).Select(p => new Vertex(p)).ToArray();

        public virtual Point PointAtParameter(double u = 0, double v = 0) => FromUV(new P2(u0 + u * (u1 - u0), v0 + v * (v1 - v0)));

        public virtual Vector NormalAtParameter(double u = 0, double v = 0) => N;

        public virtual Vector NormalAtPoint(Point point) => N;

        public virtual Vector TangentAtUParameter(double u = 0, double v = 0) => U;

        public virtual Vector TangentAtVParameter(double u = 0, double v = 0) => V;

        /// <summary>The iso-parametric line across the parameter rectangle: direction 0 keeps u = parameter (runs along V),
        /// direction 1 keeps v = parameter (runs along U).</summary>
        public virtual Curve GetIsoline(int isoDirection = 0, double parameter = 0) => isoDirection == 0
            ? Line.ByStartPointEndPoint(PointAtParameter(parameter, 0), PointAtParameter(parameter, 1))
            : Line.ByStartPointEndPoint(PointAtParameter(0, parameter), PointAtParameter(1, parameter));

        /// <summary>The outer boundary loop, then the holes.</summary>
        internal IEnumerable<List<Curve>> Loops => loops;

        internal Region Region => region ?? (region = new Region(loops.Select(l => l.Select(ToSeg2).ToList()).ToList()));

        internal P2 ToUV(Point p)
        {
            var w = Vector.ByTwoPoints(O, p);
            return new P2(w.Dot(U), w.Dot(V));
        }

        internal Point FromUV(P2 q) => O.Add(U.Scale(q.X)).Add(V.Scale(q.Y));

        private Seg2 ToSeg2(Curve c)
        {
            if (c is Line) return Seg2.Line(ToUV(c.StartPoint), ToUV(c.EndPoint));
            var k = Conic.Of(c);
            return Seg2.Conic(ToUV(k.C), new P2(k.A.Dot(U), k.A.Dot(V)), new P2(k.B.Dot(U), k.B.Dot(V)), k.T0, k.T0 + k.Sweep);
        }

        /// <summary>The stretches of the line p0 + s d (d a unit vector in the plane) inside the surface.</summary>
        internal List<(double S0, double S1)> LineIntervals(Point p0, Vector d) => Region.LineIntervals(ToUV(p0), new P2(d.Dot(U), d.Dot(V)));

        /// <summary>Whether a point lies on the surface (inside or on the boundary).</summary>
        internal bool ContainsPoint(Point p) => Math.Abs(Vector.ByTwoPoints(O, p).Dot(N)) <= Eps &&
            (Region.Contains(ToUV(p)) || loops.SelectMany(l => l).Any(c => c.ClosestTo(p).DistanceTo(p) <= Eps));

        internal override Point ClosestTo(Point point)
        {
            var q = point.Subtract(N.Scale(Vector.ByTwoPoints(O, point).Dot(N)));
            if (Region.Contains(ToUV(q))) return q;
            return loops.SelectMany(l => l).Select(c => c.ClosestTo(point)).OrderBy(p => p.DistanceTo(point)).First();
        }

        internal override Geometry Map(Affine map) => ByLoops(loops.Select(l => l.Where(c => !c.CollapsesUnder(map)).Select(c => (Curve)c.Map(map))));

        internal override IEnumerable<Point> SamplePoints() => loops[0].SelectMany(c => c.SamplePoints());

        internal static IEnumerable<Point> DistinctPoints(IEnumerable<Point> points)
        {
            var list = new List<Point>();
            foreach (var p in points)
                if (!list.Any(q => q.DistanceTo(p) <= Eps)) list.Add(p);
            return list;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Surface(Area = {0:0.000}, Normal = {1})", Area, N);
    }

    /// <summary>Surfaces joined into one.</summary>
    public class PolySurface : Surface
    {
        private readonly List<Surface> faces;

        private PolySurface(List<Surface> faces) { this.faces = faces; }

        public static PolySurface ByJoinedSurfaces(IEnumerable<Surface> surfaces)
        {
            var faces = surfaces.Where(s => s != null).SelectMany(s => s is PolySurface p ? p.faces : new List<Surface> { s }).ToList();
            if (faces.Count == 0) throw new ArgumentException("There are no surfaces to join.");
            return new PolySurface(faces);
        }

        /// <summary>
        /// Dynamo's Topology.Faces gives Face objects, while this stub gives the face surfaces
        /// themselves as Surface[].
        /// </summary>
        public Surface[] Faces => faces.ToArray();

        public override double Area => faces.Sum(f => f.Area);

        /// <summary>The face edges that no other face shares.</summary>
        public override Curve[] PerimeterCurves()
        {
            var edges = faces.Select(f => f.PerimeterCurves()).ToList();
            bool Shared(Curve c, int face) => edges.Where((_, j) => j != face).SelectMany(e => e).Any(d =>
                d.PointAtParameter(0.5).DistanceTo(c.PointAtParameter(0.5)) <= Eps &&
                ((d.StartPoint.DistanceTo(c.StartPoint) <= Eps && d.EndPoint.DistanceTo(c.EndPoint) <= Eps) ||
                 (d.StartPoint.DistanceTo(c.EndPoint) <= Eps && d.EndPoint.DistanceTo(c.StartPoint) <= Eps)));
            return edges.SelectMany((e, i) => e.Where(c => !Shared(c, i))).ToArray();
        }

        public override Vertex[] Vertices => DistinctPoints(faces.SelectMany(f => f.Vertices).Select(v => v.PointGeometry)).Select(p => new Vertex(p)).ToArray();

        // A poly-surface has no parameters of its own: the parameter queries answer for its first face.
        public override Point PointAtParameter(double u = 0, double v = 0) => faces[0].PointAtParameter(u, v);
        public override Vector NormalAtParameter(double u = 0, double v = 0) => faces[0].NormalAtParameter(u, v);
        public override Vector TangentAtUParameter(double u = 0, double v = 0) => faces[0].TangentAtUParameter(u, v);
        public override Vector TangentAtVParameter(double u = 0, double v = 0) => faces[0].TangentAtVParameter(u, v);
        public override Curve GetIsoline(int isoDirection = 0, double parameter = 0) => faces[0].GetIsoline(isoDirection, parameter);

        /// <summary>The normal of the face closest to the point.</summary>
        public override Vector NormalAtPoint(Point point) => faces.OrderBy(f => f.ClosestTo(point).DistanceTo(point)).First().N;

        internal override Point ClosestTo(Point point) => faces.Select(f => f.ClosestTo(point)).OrderBy(p => p.DistanceTo(point)).First();

        internal override Geometry Map(Affine map) => new PolySurface(faces.Select(f => (Surface)f.Map(map)).ToList());

        internal override IEnumerable<Point> SamplePoints() => faces.SelectMany(f => f.SamplePoints());

        public override Geometry[] Explode() => faces.ToArray<Geometry>();

        public override string ToString() => $"PolySurface(NumberOfFaces = {faces.Count})";
    }

    /// <summary>A free-form surface. The kernel builds none; the type exists for the callers' type tests.</summary>
    public class NurbsSurface : Surface
    {
        /// <summary>
        /// No factory builds one in this stub. Dynamo's NurbsSurface has static constructors such
        /// as ByControlPoints and ByPoints.
        /// </summary>
        private NurbsSurface() { }
    }
}
