// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): internal machinery of the
// geometry kernel (affine maps, planar regions, polygon booleans, numeric minimisation).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>An affine map p → M p + t (rigid moves and projections onto planes).</summary>
    internal sealed class Affine
    {
        private readonly double[] m;
        private readonly Vector t;

        private Affine(double[] m, Vector t) { this.m = m; this.t = t; }

        public static Affine Translation(Vector v) => new Affine(new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, v);

        public static Affine Rotation(Point origin, Vector axis, double degrees)
        {
            var k = axis.Normalized();
            double a = degrees * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a), r = 1 - c;
            var rot = new Affine(new[]
            {
                c + k.X * k.X * r, k.X * k.Y * r - k.Z * s, k.X * k.Z * r + k.Y * s,
                k.Y * k.X * r + k.Z * s, c + k.Y * k.Y * r, k.Y * k.Z * r - k.X * s,
                k.Z * k.X * r - k.Y * s, k.Z * k.Y * r + k.X * s, c + k.Z * k.Z * r,
            }, Vector.ByCoordinates(0, 0, 0));
            return new Affine(rot.m, origin.AsVector().Subtract(rot.Apply(origin.AsVector())));
        }

        /// <summary>Projection onto the plane (origin, normal) along a direction.</summary>
        public static Affine Projection(Point origin, Vector normal, Vector direction)
        {
            double dn = direction.Dot(normal);
            if (Math.Abs(dn) < 1e-12 * direction.Length * normal.Length) throw new ArgumentException("The projection direction is parallel to the plane.");
            double[] d = { direction.X, direction.Y, direction.Z }, n = { normal.X, normal.Y, normal.Z };
            var lin = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    lin[3 * i + j] = (i == j ? 1 : 0) - d[i] * n[j] / dn;
            return new Affine(lin, direction.Scale(origin.AsVector().Dot(normal) / dn));
        }

        public Vector Apply(Vector v) => Vector.ByCoordinates(
            m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[3] * v.X + m[4] * v.Y + m[5] * v.Z, m[6] * v.X + m[7] * v.Y + m[8] * v.Z);

        public Point Apply(Point p) => Apply(p.AsVector()).Add(t).AsPoint();
    }

    /// <summary>A point of a plane, in the plane's own coordinates.</summary>
    internal readonly struct P2
    {
        public readonly double X, Y;

        public P2(double x, double y) { X = x; Y = y; }

        public static P2 operator +(P2 a, P2 b) => new P2(a.X + b.X, a.Y + b.Y);
        public static P2 operator -(P2 a, P2 b) => new P2(a.X - b.X, a.Y - b.Y);
        public static P2 operator *(P2 a, double f) => new P2(a.X * f, a.Y * f);
        public static double Cross(P2 a, P2 b) => a.X * b.Y - a.Y * b.X;
        public static double Dot(P2 a, P2 b) => a.X * b.X + a.Y * b.Y;
        public double Length => Math.Sqrt(X * X + Y * Y);
    }

    /// <summary>A boundary piece of a planar region: a segment P→Q, or a conic arc C + A cos θ + B sin θ, θ in [T0, T1].</summary>
    internal sealed class Seg2
    {
        public readonly bool IsLine;
        public readonly P2 P, Q, C, A, B;
        public readonly double T0, T1;

        private Seg2(bool isLine, P2 p, P2 q, P2 c, P2 a, P2 b, double t0, double t1)
        {
            IsLine = isLine; P = p; Q = q; C = c; A = a; B = b; T0 = t0; T1 = t1;
        }

        public static Seg2 Line(P2 p, P2 q) => new Seg2(true, p, q, default, default, default, 0, 1);

        public static Seg2 Conic(P2 c, P2 a, P2 b, double t0, double t1) =>
            new Seg2(false, c + a * Math.Cos(t0) + b * Math.Sin(t0), c + a * Math.Cos(t1) + b * Math.Sin(t1), c, a, b, t0, t1);

        public P2 At(double s)
        {
            if (IsLine) return P + (Q - P) * s;
            double th = T0 + s * (T1 - T0);
            return C + A * Math.Cos(th) + B * Math.Sin(th);
        }

        /// <summary>Its share of the signed area: ∫ (x dy − y dx) / 2.</summary>
        public double AreaTerm => IsLine ? P2.Cross(P, Q) / 2 :
            (P2.Cross(C, A) * (Math.Cos(T1) - Math.Cos(T0)) + P2.Cross(C, B) * (Math.Sin(T1) - Math.Sin(T0)) + P2.Cross(A, B) * (T1 - T0)) / 2;

        /// <summary>Where the line o + s d meets this piece: (s, position along the piece in [0, 1]).</summary>
        public IEnumerable<(double S, double U)> LineHits(P2 o, P2 d)
        {
            if (IsLine)
            {
                var e = Q - P;
                double den = P2.Cross(d, e);
                if (Math.Abs(den) <= 1e-15 * d.Length * e.Length) yield break;
                var w = P - o;
                yield return (P2.Cross(w, e) / den, P2.Cross(w, d) / den);
                yield break;
            }
            foreach (double th in Kernel.SolveCosSin(P2.Cross(A, d), P2.Cross(B, d), P2.Cross(C - o, d)))
            {
                double u = Kernel.Mod2Pi(th - T0) / (T1 - T0);
                if (u > 1 + 1e-12) continue;
                var x = C + A * Math.Cos(th) + B * Math.Sin(th);
                yield return (P2.Dot(x - o, d) / P2.Dot(d, d), u);
            }
        }

        /// <summary>Points along the piece, its end excluded (arcs in steps of at most 5°).</summary>
        public IEnumerable<P2> Polyline()
        {
            int n = IsLine ? 1 : Math.Max(2, (int)Math.Ceiling(Math.Abs(T1 - T0) / (Math.PI / 36)));
            for (int i = 0; i < n; i++) yield return At((double)i / n);
        }
    }

    /// <summary>A planar region: an outer loop (counter-clockwise) and holes (clockwise), in plane coordinates.</summary>
    internal sealed class Region
    {
        private static readonly P2 Ray = new P2(Math.Cos(0.7853), Math.Sin(0.7853) * 1.0000371);

        public readonly List<List<Seg2>> Loops;

        public Region(List<List<Seg2>> loops) { Loops = loops; }

        public double Area => Loops.Sum(l => l.Sum(s => s.AreaTerm));

        /// <summary>Even-odd test with a ray in a direction no boundary of the callers follows.</summary>
        public bool Contains(P2 q) =>
            Loops.SelectMany(l => l).Sum(s => s.LineHits(q, Ray).Count(h => h.S > 1e-12 && h.U >= 0 && h.U < 1)) % 2 == 1;

        /// <summary>The stretches (s0, s1) of the line o + s d (d of unit length) inside the region.</summary>
        public List<(double S0, double S1)> LineIntervals(P2 o, P2 d)
        {
            var ss = Loops.SelectMany(l => l).SelectMany(s => s.LineHits(o, d)).Where(h => h.U >= -1e-9 && h.U <= 1 + 1e-9)
                .Select(h => h.S).OrderBy(s => s).ToList();
            var result = new List<(double, double)>();
            for (int i = 0; i + 1 < ss.Count; i++)
            {
                if (ss[i + 1] - ss[i] <= 1e-9 || !Contains(o + d * ((ss[i] + ss[i + 1]) / 2))) continue;
                int last = result.Count - 1;
                if (last >= 0 && Math.Abs(result[last].Item2 - ss[i]) <= 1e-9) result[last] = (result[last].Item1, ss[i + 1]);
                else result.Add((ss[i], ss[i + 1]));
            }
            return result;
        }

        public List<List<P2>> Polygons() => Loops.Select(l => l.SelectMany(s => s.Polyline()).ToList()).ToList();
    }

    /// <summary>Booleans of polygonal regions (outer loops counter-clockwise, holes clockwise), by edge classification.</summary>
    internal static class Poly2
    {
        public static List<List<P2>> Combine(List<List<P2>> a, List<List<P2>> b, bool union, double tol)
        {
            var ea = Edges(a);
            var eb = Edges(b);
            var kept = new List<(P2 P, P2 Q)>();
            foreach (var e in Split(ea, eb, tol))
            {
                var m = (e.P + e.Q) * 0.5;
                var shared = Along(eb, m, tol);
                if (shared.HasValue) { if (P2.Dot(shared.Value, e.Q - e.P) > 0) kept.Add(e); }
                else if (Inside(b, m) != union) kept.Add(e);
            }
            foreach (var e in Split(eb, ea, tol))
            {
                var m = (e.P + e.Q) * 0.5;
                if (!Along(ea, m, tol).HasValue && Inside(a, m) != union) kept.Add(e);
            }
            return Chain(kept, tol);
        }

        public static double Area(List<P2> loop) => Enumerable.Range(0, loop.Count).Sum(i => P2.Cross(loop[i], loop[(i + 1) % loop.Count])) / 2;

        /// <summary>Groups loops into regions: each outer loop with the holes inside it.</summary>
        public static List<List<List<P2>>> Regions(List<List<P2>> loops)
        {
            var outers = loops.Where(l => Area(l) > 0).OrderBy(Area).Select(l => new List<List<P2>> { l }).ToList();
            foreach (var hole in loops.Where(l => Area(l) < 0))
            {
                var probe = (hole[0] + hole[1]) * 0.5;
                outers.FirstOrDefault(o => Inside(new List<List<P2>> { o[0] }, probe))?.Add(hole);
            }
            return outers;
        }

        /// <summary>Joins directed edges end to start into closed loops; drops collinear vertices and empty loops.</summary>
        public static List<List<P2>> Chain(List<(P2 P, P2 Q)> edges, double tol)
        {
            var unused = edges.Where(e => (e.Q - e.P).Length > tol).ToList();
            var loops = new List<List<P2>>();
            while (unused.Count > 0)
            {
                var loop = new List<P2> { unused[0].P };
                var current = unused[0].Q;
                unused.RemoveAt(0);
                while ((current - loop[0]).Length > tol)
                {
                    int k = unused.FindIndex(e => (e.P - current).Length <= tol);
                    if (k < 0) break;
                    loop.Add(unused[k].P);
                    current = unused[k].Q;
                    unused.RemoveAt(k);
                }
                if ((current - loop[0]).Length > tol) continue;
                for (int i = 0; i < loop.Count && loop.Count > 2;)
                {
                    P2 prev = loop[(i + loop.Count - 1) % loop.Count], next = loop[(i + 1) % loop.Count];
                    bool straight = Math.Abs(P2.Cross(loop[i] - prev, next - loop[i])) <= tol * (next - prev).Length && P2.Dot(loop[i] - prev, next - loop[i]) >= 0;
                    if (straight) loop.RemoveAt(i);
                    else i++;
                }
                if (loop.Count >= 3 && Math.Abs(Area(loop)) > tol * tol) loops.Add(loop);
            }
            return loops;
        }

        private static List<(P2 P, P2 Q)> Edges(List<List<P2>> loops) =>
            loops.SelectMany(l => l.Select((p, i) => (p, l[(i + 1) % l.Count]))).ToList();

        private static bool Inside(List<List<P2>> loops, P2 q)
        {
            bool inside = false;
            foreach (var (p, r) in Edges(loops))
                if ((p.Y > q.Y) != (r.Y > q.Y) && q.X < p.X + (q.Y - p.Y) * (r.X - p.X) / (r.Y - p.Y)) inside = !inside;
            return inside;
        }

        /// <summary>The direction of an edge passing through m, if any.</summary>
        private static P2? Along(List<(P2 P, P2 Q)> edges, P2 m, double tol)
        {
            foreach (var (p, q) in edges)
            {
                var e = q - p;
                double s = Math.Max(0, Math.Min(1, P2.Dot(m - p, e) / P2.Dot(e, e)));
                if ((p + e * s - m).Length <= tol) return e;
            }
            return null;
        }

        /// <summary>Splits each edge where the cutters cross or touch it.</summary>
        private static List<(P2 P, P2 Q)> Split(List<(P2 P, P2 Q)> edges, List<(P2 P, P2 Q)> cutters, double tol)
        {
            var result = new List<(P2, P2)>();
            foreach (var (p, q) in edges)
            {
                var r = q - p;
                double len = r.Length, lt = tol / len;
                var ts = new List<double> { 0, 1 };
                foreach (var (a, b) in cutters)
                {
                    var s = b - a;
                    var w = a - p;
                    double den = P2.Cross(r, s);
                    if (Math.Abs(den) > 1e-12 * len * s.Length)
                    {
                        double t = P2.Cross(w, s) / den, u = P2.Cross(w, r) / den;
                        if (u >= -tol / s.Length && u <= 1 + tol / s.Length) ts.Add(t);
                    }
                    else if (Math.Abs(P2.Cross(w, r)) / len <= tol)
                    {
                        ts.Add(P2.Dot(a - p, r) / (len * len));
                        ts.Add(P2.Dot(b - p, r) / (len * len));
                    }
                }
                var cuts = ts.Where(t => t >= 0 && t <= 1).OrderBy(t => t).ToList();
                double last = 0;
                foreach (double t in cuts.Skip(1))
                {
                    if (t - last <= lt) continue;
                    result.Add((p + r * last, p + r * t));
                    last = t;
                }
            }
            return result;
        }
    }

    /// <summary>The closest pair of points of two geometries.</summary>
    internal readonly struct Near
    {
        public readonly double Distance;
        public readonly Point OnFirst, OnSecond;

        public Near(Point onFirst, Point onSecond) { OnFirst = onFirst; OnSecond = onSecond; Distance = onFirst.DistanceTo(onSecond); }

        private Near(double distance) { OnFirst = null; OnSecond = null; Distance = distance; }

        /// <summary>No pair at all (a solid without faces).</summary>
        public static readonly Near None = new Near(double.PositiveInfinity);

        public Near Swap() => OnFirst == null ? this : new Near(OnSecond, OnFirst);

        public static Near Min(IEnumerable<Near> candidates) => candidates.Aggregate(None, (x, y) => y.Distance < x.Distance ? y : x);
    }

    /// <summary>Distances, intersections and comparisons between any two geometries of the kernel.</summary>
    internal static class Kernel
    {
        public const double Eps = Geometry.Eps;

        public static double Mod2Pi(double x)
        {
            x %= 2 * Math.PI;
            return x < 0 ? x + 2 * Math.PI : x;
        }

        /// <summary>The angles θ with a cos θ + b sin θ + c = 0 (tangent roots given twice).</summary>
        public static IEnumerable<double> SolveCosSin(double a, double b, double c)
        {
            double r = Math.Sqrt(a * a + b * b);
            if (r < 1e-300 || Math.Abs(c) > r * (1 + 1e-12)) yield break;
            double phi = Math.Atan2(b, a), alpha = Math.Acos(Math.Max(-1, Math.Min(1, -c / r)));
            yield return phi + alpha;
            yield return phi - alpha;
        }

        /// <summary>The refined local minima (t, f(t)) of f on [0, 1].</summary>
        public static List<(double T, double F)> LocalMinima(Func<double, double> f, int samples)
        {
            var v = Enumerable.Range(0, samples + 1).Select(i => f((double)i / samples)).ToArray();
            var result = new List<(double, double)>();
            for (int i = 0; i <= samples; i++)
            {
                if ((i > 0 && v[i - 1] < v[i]) || (i < samples && v[i + 1] < v[i])) continue;
                double lo = Math.Max(0, (i - 1.0) / samples), hi = Math.Min(1, (i + 1.0) / samples), g = (Math.Sqrt(5) - 1) / 2;
                double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = f(x1), f2 = f(x2);
                for (int k = 0; k < 60; k++)
                {
                    if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                    else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
                }
                double t = (lo + hi) / 2, ft = f(t);
                result.Add(ft < v[i] ? (t, ft) : ((double)i / samples, v[i]));
            }
            return result;
        }

        public static Vector Newell(IList<Point> points)
        {
            var sum = Vector.ByCoordinates(0, 0, 0);
            for (int i = 1; i + 1 < points.Count; i++)
                sum = sum.Add(Vector.ByTwoPoints(points[0], points[i]).Cross(Vector.ByTwoPoints(points[0], points[i + 1])));
            return sum;
        }

        /// <summary>The point common to two non-parallel planes closest to the origin of space.</summary>
        public static Point PlanePlanePoint(Point o1, Vector n1, Point o2, Vector n2)
        {
            var d = n1.Cross(n2);
            double h1 = n1.Dot(o1.AsVector()), h2 = n2.Dot(o2.AsVector());
            return n2.Cross(d).Scale(h1).Add(d.Cross(n1).Scale(h2)).Scale(1 / d.Dot(d)).AsPoint();
        }

        public static Point AnyPoint(Geometry g) =>
            g is Point p ? p : g is Curve c ? c.StartPoint : g is Surface s ? s.PerimeterCurves()[0].StartPoint : g.SamplePoints().First();

        public static Geometry[] Dedup(IEnumerable<Geometry> items)
        {
            var result = new List<Geometry>();
            foreach (var g in items)
                if (!(g is Point p && result.OfType<Point>().Any(q => q.DistanceTo(p) <= Eps))) result.Add(g);
            return result.ToArray();
        }

        // ---------------------------------------------------------------- distances

        public static Near Nearest(Geometry a, Geometry b)
        {
            if (b is Point pb) return new Near(a.ClosestTo(pb), pb);
            if (a is Point) return Nearest(b, a).Swap();
            if (a is PolyCurve pc) return Near.Min(pc.Curves().Select(c => Nearest(c, b)));
            if (b is PolyCurve) return Nearest(b, a).Swap();
            if (a is PolySurface ps) return Near.Min(ps.Faces.Select(f => Nearest(f, b)));
            if (b is PolySurface) return Nearest(b, a).Swap();
            if (a is Solid solid) return solid.NearestTo(b);
            if (b is Solid) return Nearest(b, a).Swap();
            if (a is Plane pl)
            {
                if (b is Plane other) return PlanePlane(pl, other);
                if (b is Curve c) return CurvePlane(c, pl).Swap();
                if (b is Surface s) return SurfacePlane(s, pl).Swap();
            }
            if (b is Plane) return Nearest(b, a).Swap();
            if (a is Curve ca) return b is Curve cb ? CurveCurve(ca, cb) : CurveSurface(ca, (Surface)b);
            if (a is Surface sa) return b is Curve cb2 ? CurveSurface(cb2, sa).Swap() : SurfaceSurface(sa, (Surface)b);
            throw new ArgumentException($"The distance between {a.GetType().Name} and {b.GetType().Name} is not supported.");
        }

        private static Near PlanePlane(Plane a, Plane b)
        {
            if (a.Normal.IsParallel(b.Normal)) return new Near(a.Origin, b.Project(a.Origin));
            var p = PlanePlanePoint(a.Origin, a.Normal, b.Origin, b.Normal);
            return new Near(p, p);
        }

        private static Near CurvePlane(Curve c, Plane plane)
        {
            var hits = CurvePlaneHits(c, plane.Origin, plane.Normal);
            if (hits.Length > 0) return new Near(AnyPoint(hits[0]), AnyPoint(hits[0]));
            return Near.Min(new[] { 0.0, 1.0 }.Concat(c.HeightCritical(plane.Normal))
                .Select(t => c.PointAtParameter(t)).Select(p => new Near(p, plane.Project(p))));
        }

        private static Near SurfacePlane(Surface s, Plane plane)
        {
            var hits = SurfacePlaneHits(s, plane.Origin, plane.Normal);
            if (hits.Length > 0) return new Near(AnyPoint(hits[0]), AnyPoint(hits[0]));
            return Near.Min(s.PerimeterCurves().Select(c => CurvePlane(c, plane)));
        }

        private static Near CurveCurve(Curve a, Curve b)
        {
            if (a is Line la && b is Line lb) return SegmentSegment(la.StartPoint, la.EndPoint, lb.StartPoint, lb.EndPoint);
            var hits = CurveCurveHits(a, b);
            if (hits.Length > 0) return new Near(AnyPoint(hits[0]), AnyPoint(hits[0]));
            var best = LocalMinima(t => { var p = a.PointAtParameter(t); return b.ClosestTo(p).DistanceTo(p); }, 48).OrderBy(x => x.F).First();
            var pa = a.PointAtParameter(best.T);
            return Near.Min(new[] { new Near(pa, b.ClosestTo(pa)), new Near(a.ClosestTo(b.StartPoint), b.StartPoint),
                new Near(a.ClosestTo(b.EndPoint), b.EndPoint) });
        }

        /// <summary>The closest points of two segments (exact).</summary>
        private static Near SegmentSegment(Point p1, Point q1, Point p2, Point q2)
        {
            Vector d1 = Vector.ByTwoPoints(p1, q1), d2 = Vector.ByTwoPoints(p2, q2), r = Vector.ByTwoPoints(p2, p1);
            double a = d1.Dot(d1), e = d2.Dot(d2), f = d2.Dot(r), c = d1.Dot(r), b = d1.Dot(d2), den = a * e - b * b;
            double s = den > 1e-14 * a * e ? Math.Max(0, Math.Min(1, (b * f - c * e) / den)) : 0;
            double t = (b * s + f) / e;
            if (t < 0) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
            else if (t > 1) { t = 1; s = Math.Max(0, Math.Min(1, (b - c) / a)); }
            return new Near(p1.Add(d1.Scale(s)), p2.Add(d2.Scale(t)));
        }

        /// <summary>Exact for lines and arcs: either they meet, or the closest pair has an end of the curve, a point where
        /// its height over the surface is extremal, or a point of the surface's boundary.</summary>
        private static Near CurveSurface(Curve c, Surface s)
        {
            var hits = CurveSurfaceHits(c, s);
            if (hits.Length > 0) return new Near(AnyPoint(hits[0]), AnyPoint(hits[0]));
            var inner = new[] { 0.0, 1.0 }.Concat(c.HeightCritical(s.N)).Select(t => c.PointAtParameter(t)).Select(p => new Near(p, s.ClosestTo(p)));
            return Near.Min(inner.Concat(s.PerimeterCurves().Select(b => CurveCurve(c, b))));
        }

        private static Near SurfaceSurface(Surface a, Surface b)
        {
            var hits = SurfaceSurfaceHits(a, b);
            if (hits.Length > 0) return new Near(AnyPoint(hits[0]), AnyPoint(hits[0]));
            return Near.Min(a.PerimeterCurves().Select(c => CurveSurface(c, b))
                .Concat(b.PerimeterCurves().Select(c => CurveSurface(c, a).Swap())));
        }

        // ---------------------------------------------------------------- intersections

        public static Geometry[] Intersect(Geometry a, Geometry b)
        {
            if (a is Point p) return b.ClosestTo(p).DistanceTo(p) <= Eps ? new Geometry[] { p } : new Geometry[0];
            if (b is Point) return Intersect(b, a);
            if (a is PolyCurve pc) return Dedup(pc.Curves().SelectMany(c => Intersect(c, b)));
            if (b is PolyCurve pcb) return Dedup(pcb.Curves().SelectMany(c => Intersect(a, c)));
            if (a is PolySurface ps) return Dedup(ps.Faces.SelectMany(f => Intersect(f, b)));
            if (b is PolySurface psb) return Dedup(psb.Faces.SelectMany(f => Intersect(a, f)));
            if (a is Solid solid) return solid.IntersectWith(b);
            if (b is Solid solidB) return solidB.IntersectWith(a);
            if (a is Plane pl && !(b is Plane))
                return b is Curve c ? CurvePlaneHits(c, pl.Origin, pl.Normal) : SurfacePlaneHits((Surface)b, pl.Origin, pl.Normal);
            if (b is Plane && !(a is Plane)) return Intersect(b, a);
            if (a is Curve ca) return b is Curve cb ? CurveCurveHits(ca, cb) : CurveSurfaceHits(ca, (Surface)b);
            if (a is Surface sa) return b is Curve cb2 ? CurveSurfaceHits(cb2, sa) : SurfaceSurfaceHits(sa, (Surface)b);
            throw new ArgumentException($"The intersection of {a.GetType().Name} with {b.GetType().Name} is not supported.");
        }

        /// <summary>A simple curve against a plane: points, or the curve itself when it lies in the plane.</summary>
        public static Geometry[] CurvePlaneHits(Curve c, Point o, Vector n)
        {
            n = n.Normalized();
            if (c is Line line)
            {
                double h0 = Vector.ByTwoPoints(o, line.StartPoint).Dot(n), h1 = Vector.ByTwoPoints(o, line.EndPoint).Dot(n);
                if (Math.Abs(h0) <= Eps && Math.Abs(h1) <= Eps) return new Geometry[] { line };
                if (Math.Abs(h0) <= Eps) return new Geometry[] { line.StartPoint };
                if (Math.Abs(h1) <= Eps) return new Geometry[] { line.EndPoint };
                return h0 * h1 < 0 ? new Geometry[] { line.PointAtParameter(h0 / (h0 - h1)) } : new Geometry[0];
            }
            var k = Conic.Of(c);
            if (Math.Sqrt(Math.Pow(k.A.Dot(n), 2) + Math.Pow(k.B.Dot(n), 2)) <= Eps)
                return Math.Abs(Vector.ByTwoPoints(o, k.C).Dot(n)) <= Eps ? new Geometry[] { c } : new Geometry[0];
            return Dedup(k.ParamsAtHeight(n, o.AsVector().Dot(n)).Select(t => c.PointAtParameter(t)));
        }

        /// <summary>Two simple curves: their common points, or the common stretch of two collinear lines.</summary>
        public static Geometry[] CurveCurveHits(Curve a, Curve b)
        {
            if (a is Line la && b is Line lb) return LineLine(la, lb);
            if (b is Line) return CurveCurveHits(b, a);
            var kb = Conic.Of(b);
            var inPlane = CurvePlaneHits(a, kb.C, kb.Normal);
            if (!(inPlane.Length == 1 && inPlane[0] is Curve))
                return inPlane.OfType<Point>().Where(p => b.ClosestTo(p).DistanceTo(p) <= Eps).ToArray();
            var ka = a is Line ? null : Conic.Of(a);
            IEnumerable<Point> points;
            if (a is Line l && kb.IsCircle) points = LineCircle(l, kb);
            else if (ka != null && ka.IsCircle && kb.IsCircle)
                points = ka.C.DistanceTo(kb.C) > Eps ? CircleCircle(ka, kb) : new[] { a.StartPoint, a.EndPoint, b.StartPoint, b.EndPoint };
            else points = LocalMinima(t => { var p = a.PointAtParameter(t); return b.ClosestTo(p).DistanceTo(p); }, 96)
                .Where(m => m.F <= Eps).Select(m => a.PointAtParameter(m.T));
            return Dedup(points.Where(p => a.ClosestTo(p).DistanceTo(p) <= Eps && b.ClosestTo(p).DistanceTo(p) <= Eps));
        }

        private static Geometry[] LineLine(Line a, Line b)
        {
            Vector d = a.Direction, e = b.Direction;
            if (d.Cross(e).Length <= 1e-12 * d.Length * e.Length)
            {
                if (a.ClosestTo(b.StartPoint).DistanceTo(b.StartPoint) > Eps && a.ClosestTo(b.EndPoint).DistanceTo(b.EndPoint) > Eps &&
                    b.ClosestTo(a.StartPoint).DistanceTo(a.StartPoint) > Eps) return new Geometry[0];
                double t0 = Vector.ByTwoPoints(a.StartPoint, b.StartPoint).Dot(d) / d.Dot(d), t1 = Vector.ByTwoPoints(a.StartPoint, b.EndPoint).Dot(d) / d.Dot(d);
                double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(1, Math.Max(t0, t1)), tol = Eps / d.Length;
                if (hi - lo > tol) return new Geometry[] { a.Trim(lo, hi) };
                return hi - lo >= -tol ? new Geometry[] { a.PointAtParameter(Math.Max(0, Math.Min(1, lo))) } : new Geometry[0];
            }
            var near = SegmentSegment(a.StartPoint, a.EndPoint, b.StartPoint, b.EndPoint);
            return near.Distance <= Eps ? new Geometry[] { near.OnFirst } : new Geometry[0];
        }

        /// <summary>A line and a circle in the same plane.</summary>
        private static IEnumerable<Point> LineCircle(Line l, Conic k)
        {
            double r2 = k.A.Dot(k.A);
            Vector w = Vector.ByTwoPoints(k.C, l.StartPoint), d = l.Direction;
            double qa = d.Dot(d), qb = 2 * w.Dot(d), qc = w.Dot(w) - r2, disc = qb * qb - 4 * qa * qc;
            if (disc < -1e-9 * qb * qb - 1e-18) yield break;
            disc = Math.Sqrt(Math.Max(0, disc));
            foreach (double s in new[] { (-qb - disc) / (2 * qa), (-qb + disc) / (2 * qa) })
                yield return l.StartPoint.Add(d.Scale(s));
        }

        /// <summary>Two coplanar circles with distinct centres.</summary>
        private static IEnumerable<Point> CircleCircle(Conic k1, Conic k2)
        {
            double r1 = k1.A.Length, r2 = k2.A.Length;
            var cc = Vector.ByTwoPoints(k1.C, k2.C);
            double d = cc.Length, a = (r1 * r1 - r2 * r2 + d * d) / (2 * d), h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
            if (d > r1 + r2 + Eps || d < Math.Abs(r1 - r2) - Eps) yield break;
            var basePoint = k1.C.Add(cc.Scale(a / d));
            var perp = k1.Normal.Cross(cc).Scale(h / d);
            yield return basePoint.Add(perp);
            yield return basePoint.Subtract(perp);
        }

        /// <summary>A simple curve against a surface: points where it crosses, or the pieces inside when it lies in its plane.</summary>
        public static Geometry[] CurveSurfaceHits(Curve c, Surface s)
        {
            var hits = CurvePlaneHits(c, s.O, s.N);
            if (!(hits.Length == 1 && hits[0] is Curve)) return hits.OfType<Point>().Where(s.ContainsPoint).ToArray();
            return Pieces(c, CutParameters(c, s.PerimeterCurves().SelectMany(b => CurveCurveHits(c, b))), s.ContainsPoint);
        }

        /// <summary>The parameters along a curve of the points (and of the ends of the common stretches) it shares with something.</summary>
        public static IEnumerable<double> CutParameters(Curve c, IEnumerable<Geometry> hits) =>
            hits.SelectMany(g => g is Curve piece ? new[] { piece.StartPoint, piece.EndPoint } : new[] { (Point)g }).Select(c.ParameterAt);

        /// <summary>Cuts a curve at the given parameters and keeps the stretches whose middle is inside (and the isolated cuts that are).</summary>
        public static Geometry[] Pieces(Curve c, IEnumerable<double> cuts, Func<Point, bool> inside)
        {
            var ts = new List<double>();
            foreach (double t in new[] { 0.0, 1.0 }.Concat(cuts).Select(t => Math.Max(0, Math.Min(1, t))).OrderBy(t => t))
                if (ts.Count == 0 || t - ts[ts.Count - 1] > 1e-9) ts.Add(t);
            var stretches = new List<(double T0, double T1)>();
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                if (!inside(c.PointAtParameter((ts[i] + ts[i + 1]) / 2))) continue;
                int last = stretches.Count - 1;
                if (last >= 0 && stretches[last].T1 == ts[i]) stretches[last] = (stretches[last].T0, ts[i + 1]);
                else stretches.Add((ts[i], ts[i + 1]));
            }
            var result = stretches.Select(st => c.PointAtParameter(st.T0).DistanceTo(c.PointAtParameter(st.T1)) > Eps || c.IsClosed
                ? (Geometry)c.Trim(st.T0, st.T1) : c.PointAtParameter(st.T0)).ToList();
            result.AddRange(ts.Where(t => !stretches.Any(st => t >= st.T0 - 1e-9 && t <= st.T1 + 1e-9)).Select(t => c.PointAtParameter(t)).Where(inside));
            return Dedup(result);
        }

        /// <summary>A surface against a plane: the stretches of their common line inside the surface, or the surface itself.</summary>
        public static Geometry[] SurfacePlaneHits(Surface s, Point o, Vector n)
        {
            n = n.Normalized();
            if (s.N.Cross(n).Length <= 1e-9) return Math.Abs(Vector.ByTwoPoints(o, s.O).Dot(n)) <= Eps ? new Geometry[] { s } : new Geometry[0];
            var d = n.Cross(s.N).Normalized();
            var p0 = PlanePlanePoint(o, n, s.O, s.N);
            return Stretches(p0, d, s.LineIntervals(p0, d));
        }

        public static Geometry[] SurfaceSurfaceHits(Surface a, Surface b)
        {
            if (a.N.Cross(b.N).Length <= 1e-9)
            {
                if (Math.Abs(Vector.ByTwoPoints(a.O, b.O).Dot(a.N)) > Eps) return new Geometry[0];
                // Coplanar surfaces are intersected as polygons, so any curved edge of their
                // common part comes back as straight chords no more than 5° of arc apart, unlike
                // Dynamo, whose kernel keeps arcs exact.
                var common = Poly2.Combine(a.Region.Polygons(), b.Region.Polygons().Select(l => l.Select(q => a.ToUV(b.FromUV(q))).ToList()).ToList(), false, Eps);
                return Surface.FromPolygons(common, a.O, a.U, a.V).ToArray();
            }
            var d = a.N.Cross(b.N).Normalized();
            var p0 = PlanePlanePoint(a.O, a.N, b.O, b.N);
            var ib = b.LineIntervals(p0, d);
            var both = a.LineIntervals(p0, d).SelectMany(x => ib.Select(y => (Math.Max(x.S0, y.S0), Math.Min(x.S1, y.S1))))
                .Where(x => x.Item2 - x.Item1 >= -Eps).ToList();
            return Stretches(p0, d, both);
        }

        private static Geometry[] Stretches(Point p0, Vector d, IEnumerable<(double S0, double S1)> intervals) =>
            Dedup(intervals.Select(x => x.S1 - x.S0 > Eps
                ? (Geometry)Line.ByStartPointEndPoint(p0.Add(d.Scale(x.S0)), p0.Add(d.Scale(x.S1)))
                : p0.Add(d.Scale(x.S0))));

        // ---------------------------------------------------------------- comparison

        public static bool AlmostEqual(Geometry a, Geometry b)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return true;
            switch (a)
            {
                case Point p:
                    return b is Point q && p.DistanceTo(q) <= Eps;
                case Curve c:
                    return b is Curve d && c.GetType() == d.GetType() && Math.Abs(c.Length - d.Length) <= Eps &&
                        new[] { 0, 0.25, 0.5, 0.75, 1 }.All(t => c.PointAtParameter(t).DistanceTo(d.PointAtParameter(t)) <= Eps);
                case Plane pl:
                    return b is Plane pl2 && pl.Normal.IsParallel(pl2.Normal) && Math.Abs(pl2.SignedDistance(pl.Origin)) <= Eps;
                case Surface s:
                    return b is Surface t && Math.Abs(s.Area - t.Area) <= Eps &&
                        s.Vertices.All(v => t.PerimeterCurves().Any(e => e.ClosestTo(v.PointGeometry).DistanceTo(v.PointGeometry) <= Eps)) &&
                        t.Vertices.All(v => s.PerimeterCurves().Any(e => e.ClosestTo(v.PointGeometry).DistanceTo(v.PointGeometry) <= Eps));
                case Solid so:
                    return b is Solid so2 && AlmostEqual(so.BoundingBox.MinPoint, so2.BoundingBox.MinPoint) &&
                        AlmostEqual(so.BoundingBox.MaxPoint, so2.BoundingBox.MaxPoint) && AlmostEqual(so.Centroid(), so2.Centroid());
                default:
                    return false;
            }
        }
    }
}
