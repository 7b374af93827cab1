// Stand-in for the Revit API (Autodesk.Revit.DB): curves and their intersections.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum CurveIntersectResultOption { Simple, Detailed }

    public enum CurveOverlapPointType { Intersection, OverlapStart, OverlapEnd }

    public enum SetComparisonResult { Disjoint, Overlap, Subset, Superset, Equal }

    public class CurveOverlapPoint
    {
        public CurveOverlapPointType Type { get; internal set; }
        public XYZ Point { get; internal set; }
        public double FirstParameter { get; internal set; }
        public double SecondParameter { get; internal set; }
    }

    public class CurveIntersectResult
    {
        private readonly List<CurveOverlapPoint> overlaps;

        internal CurveIntersectResult(SetComparisonResult result, List<CurveOverlapPoint> overlaps)
        {
            Result = result;
            this.overlaps = overlaps;
        }

        public SetComparisonResult Result { get; }

        public IList<CurveOverlapPoint> GetOverlaps() => overlaps;
    }

    public abstract class Curve
    {
        public bool IsBound { get; protected set; } = true;

        public abstract XYZ GetEndPoint(int index);

        public abstract double Length { get; }

        /// <summary>The point at a parameter; normalised: 0 at the start, 1 at the end.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);

        public abstract CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption option);
    }

    public class Line : Curve
    {
        private readonly XYZ start;
        private readonly XYZ end;

        private Line(XYZ start, XYZ end, bool bound)
        {
            this.start = start;
            this.end = end;
            IsBound = bound;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) < 1e-9) throw new ArgumentException("The curve is too short.");
            return new Line(endpoint1, endpoint2, true);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize(), false);

        public XYZ Origin => start;
        public XYZ Direction => (end - start).Normalize();

        public override XYZ GetEndPoint(int index) => IsBound ? (index == 0 ? start : end) : throw new InvalidOperationException("The line is unbound.");

        public override double Length => IsBound ? start.DistanceTo(end) : double.PositiveInfinity;

        public override XYZ Evaluate(double parameter, bool normalized) =>
            start + (normalized ? (end - start) * parameter : Direction * parameter);

        public override CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption option)
        {
            var overlaps = new List<CurveOverlapPoint>();
            if (!(curve is Line other)) throw new NotSupportedException("Only lines intersect in this stand-in.");

            var d1 = end - start;
            var d2 = other.end - other.start;
            var cross = d1.CrossProduct(d2);
            var w = other.start - start;
            double denom = cross.DotProduct(cross);
            if (denom < 1e-18)
            {
                // Parallel: collinear lines overlap where their extents meet.
                if (w.CrossProduct(d1).GetLength() > 1e-9 * Math.Max(1, d1.GetLength())) return new CurveIntersectResult(SetComparisonResult.Disjoint, overlaps);
                double a = Project(other.start), b = Project(other.end);
                double lo = Math.Max(Min(0), Math.Min(a, b)), hi = Math.Min(Max(1), Math.Max(a, b));
                if (!other.IsBound) { lo = Min(0); hi = Max(1); }
                if (lo > hi + 1e-12) return new CurveIntersectResult(SetComparisonResult.Disjoint, overlaps);
                overlaps.Add(new CurveOverlapPoint { Type = CurveOverlapPointType.OverlapStart, Point = Evaluate(lo, true), FirstParameter = lo });
                overlaps.Add(new CurveOverlapPoint { Type = CurveOverlapPointType.OverlapEnd, Point = Evaluate(hi, true), FirstParameter = hi });
                return new CurveIntersectResult(SetComparisonResult.Equal, overlaps);
            }

            double t = w.CrossProduct(d2).DotProduct(cross) / denom;
            double u = w.CrossProduct(d1).DotProduct(cross) / denom;
            var p1 = Evaluate(t, true);
            var p2 = other.Evaluate(u, true);
            const double tol = 1e-9;
            bool inFirst = !IsBound || (t >= -tol && t <= 1 + tol);
            bool inSecond = !other.IsBound || (u >= -tol && u <= 1 + tol);
            if (p1.DistanceTo(p2) > 1e-9 || !inFirst || !inSecond) return new CurveIntersectResult(SetComparisonResult.Disjoint, overlaps);

            overlaps.Add(new CurveOverlapPoint { Type = CurveOverlapPointType.Intersection, Point = p1, FirstParameter = t, SecondParameter = u });
            return new CurveIntersectResult(SetComparisonResult.Overlap, overlaps);
        }

        private double Project(XYZ p) => (p - start).DotProduct(end - start) / (end - start).DotProduct(end - start);
        private double Min(double bound) => IsBound ? bound : double.NegativeInfinity;
        private double Max(double bound) => IsBound ? bound : double.PositiveInfinity;
    }
}
