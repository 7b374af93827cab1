// Stand-in for the Revit API (Autodesk.Revit.DB): curves (lines, circular arcs, ellipse arcs) and their intersections.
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

    /// <summary>The model's tolerances in feet.</summary>
    internal static class Tolerances
    {
        /// <summary>Two points closer than this are the same point.</summary>
        public const double Vertex = 0.0005;

        /// <summary>The shortest curve the model accepts.</summary>
        public const double ShortCurve = 0.0025;

        /// <summary>Largest angle (radians) between an arc and the chords that tessellate it.</summary>
        public const double ArcStep = Math.PI / 36;
    }

    public abstract class Curve : GeometryObject
    {
        public bool IsBound { get; protected set; } = true;

        public abstract XYZ GetEndPoint(int index);

        public abstract double Length { get; }

        /// <summary>The point at a parameter; normalised: 0 at the start, 1 at the end.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);

        /// <summary>
        /// Each override in this stub ignores option and always fills the overlap list. Only
        /// line–line and line–arc pairs are handled, and anything else throws
        /// NotSupportedException. Revit intersects any two curves, and with Simple it computes only
        /// the comparison result.
        /// </summary>
        public abstract CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption option);

        /// <summary>The same curve run from its end to its start.</summary>
        public abstract Curve CreateReversed();

        /// <summary>The curve moved by a rigid transform.</summary>
        public abstract Curve CreateTransformed(Transform transform);

        /// <summary>Points along the curve, from its start to its end (a line gives its two ends, an arc a point every 5 degrees).</summary>
        public abstract IList<XYZ> Tessellate();

        /// <summary>The shortest distance from a point to the curve.</summary>
        public double Distance(XYZ point)
        {
            // This stub measures to the chords of the tessellation, so the distance to an arc or
            // ellipse is only approximate. An unbound line throws here because Tessellate throws
            // for it, while Revit gives the exact distance to either curve.
            var points = Tessellate();
            double best = double.MaxValue;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                best = Math.Min(best, GeometryMath.DistanceToSegment(point, points[i], points[i + 1]));
            }
            return best;
        }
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
            // This stub rejects only endpoints closer than 1e-9. Revit throws for any line shorter
            // than its short-curve tolerance, about 0.0026 ft, so lines this stub accepts can fail
            // in Revit.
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

        public override Curve CreateReversed() => IsBound ? new Line(end, start, true) : new Line(start, start - (end - start), false);

        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(start), transform.OfPoint(end), IsBound);

        public override IList<XYZ> Tessellate() =>
            IsBound ? new List<XYZ> { start, end } : throw new InvalidOperationException("The line is unbound.");

        public override CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption option)
        {
            var overlaps = new List<CurveOverlapPoint>();
            if (curve is Arc arc) return arc.IntersectLine(this, swap: true);
            if (!(curve is Line other)) throw new NotSupportedException("Only lines and arcs intersect in this stand-in.");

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
                // This stub reports Equal for every collinear pair that meets, even when the
                // segments only partly overlap or touch at one point. Revit distinguishes Equal
                // from Subset, Superset and Overlap.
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

        /// <summary>The normalised parameter of a point's projection on the line.</summary>
        internal double Project(XYZ p) => (p - start).DotProduct(end - start) / (end - start).DotProduct(end - start);
        private double Min(double bound) => IsBound ? bound : double.NegativeInfinity;
        private double Max(double bound) => IsBound ? bound : double.PositiveInfinity;
    }

    /// <summary>A circular arc: the points center + radius (cos a XDirection + sin a YDirection) for a from the start angle to the end angle.</summary>
    public class Arc : Curve
    {
        private readonly double startAngle;
        private readonly double endAngle;

        private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (radius <= 1e-9) throw new ArgumentException("The radius must be positive.");
            if (endAngle <= startAngle) throw new ArgumentException("The end angle must be greater than the start angle.");
            if (endAngle - startAngle > 2 * Math.PI + 1e-12) throw new ArgumentException("An arc spans at most a full turn.");
            var x = xAxis.Normalize();
            var y = (yAxis - x * yAxis.DotProduct(x)).Normalize();
            if (x.IsZeroLength() || y.IsZeroLength()) throw new ArgumentException("The axes must be two independent vectors.");
            Center = center;
            Radius = radius;
            XDirection = x;
            YDirection = y;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
        }

        /// <summary>The arc from one end to the other through a third point.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            var a = pointOnArc - end0;
            var b = end1 - pointOnArc;
            var normal = a.CrossProduct(b);
            if (normal.GetLength() < 1e-9 * Math.Max(1, a.GetLength() * b.GetLength())) throw new ArgumentException("The three points are on one line.");
            normal = normal.Normalize();

            // Circumcentre of the triangle end0, pointOnArc, end1.
            var u = pointOnArc - end0;
            var v = end1 - end0;
            var uxv = u.CrossProduct(v);
            var center = end0 + (v * u.DotProduct(u) - u * v.DotProduct(v)).CrossProduct(uxv) / (2 * uxv.DotProduct(uxv));
            double radius = center.DistanceTo(end0);
            var x = (end0 - center).Normalize();
            var y = normal.CrossProduct(x);
            double end = Math.Atan2((end1 - center).DotProduct(y), (end1 - center).DotProduct(x));
            if (end <= 0) end += 2 * Math.PI;
            return new Arc(center, radius, 0, end, x, y);
        }

        /// <summary>The arc around the plane's origin, with angles measured from its X vector towards its Y vector.</summary>
        public static Arc Create(Plane plane, double radius, double startAngle, double endAngle) =>
            new Arc(plane.Origin, radius, startAngle, endAngle, plane.XVec, plane.YVec);

        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        /// <summary>True when the arc is a full circle.</summary>
        public bool IsClosedCircle => endAngle - startAngle >= 2 * Math.PI - 1e-12;

        private XYZ PointAt(double angle) => Center + (XDirection * Math.Cos(angle) + YDirection * Math.Sin(angle)) * Radius;

        public override XYZ GetEndPoint(int index) => PointAt(index == 0 ? startAngle : endAngle);

        public override double Length => Radius * (endAngle - startAngle);

        /// <summary>The point at a parameter: an angle in radians, or normalised (0 at the start, 1 at the end).</summary>
        public override XYZ Evaluate(double parameter, bool normalized) =>
            PointAt(normalized ? startAngle + parameter * (endAngle - startAngle) : parameter);

        public override Curve CreateReversed() => new Arc(Center, Radius, -endAngle, -startAngle, XDirection, -YDirection);

        public override Curve CreateTransformed(Transform transform) =>
            new Arc(transform.OfPoint(Center), Radius * transform.OfVector(XDirection).GetLength(), startAngle, endAngle,
                transform.OfVector(XDirection), transform.OfVector(YDirection));

        public override IList<XYZ> Tessellate()
        {
            int count = Math.Max(2, (int)Math.Ceiling((endAngle - startAngle) / Tolerances.ArcStep));
            var points = new List<XYZ>();
            for (int i = 0; i <= count; i++) points.Add(PointAt(startAngle + (endAngle - startAngle) * i / count));
            return points;
        }

        public override CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption option)
        {
            if (curve is Line line) return IntersectLine(line, swap: false);
            throw new NotSupportedException("Only lines and arcs intersect in this stand-in.");
        }

        /// <summary>The normalised parameter of a point of the arc's circle, or NaN when it is outside the arc.</summary>
        private double ParameterOf(XYZ point)
        {
            var v = point - Center;
            double angle = Math.Atan2(v.DotProduct(YDirection), v.DotProduct(XDirection));
            double span = endAngle - startAngle;
            double rel = angle - startAngle;
            rel -= 2 * Math.PI * Math.Floor(rel / (2 * Math.PI));
            const double tol = 1e-9;
            if (rel <= span + tol) return Math.Min(rel, span) / span;
            if (rel >= 2 * Math.PI - tol) return 0;
            return double.NaN;
        }

        internal CurveIntersectResult IntersectLine(Line line, bool swap)
        {
            var overlaps = new List<CurveOverlapPoint>();
            var n = Normal;
            var origin = line.Origin;
            var dir = line.Direction;
            var candidates = new List<XYZ>();
            double dn = dir.DotProduct(n);
            double on = (origin - Center).DotProduct(n);
            if (Math.Abs(dn) < 1e-12)
            {
                if (Math.Abs(on) > 1e-9) return new CurveIntersectResult(SetComparisonResult.Disjoint, overlaps);
                // The line lies in the arc's plane: |origin + s dir - center| = radius.
                var w = origin - Center;
                double b = w.DotProduct(dir);
                double c = w.DotProduct(w) - Radius * Radius;
                double disc = b * b - c;
                if (disc < -1e-9) return new CurveIntersectResult(SetComparisonResult.Disjoint, overlaps);
                double root = Math.Sqrt(Math.Max(0, disc));
                candidates.Add(origin + dir * (-b - root));
                if (root > 1e-9) candidates.Add(origin + dir * (-b + root));
            }
            else
            {
                // The line crosses the arc's plane once.
                var p = origin + dir * (-on / dn);
                if (Math.Abs(p.DistanceTo(Center) - Radius) <= 1e-9) candidates.Add(p);
            }

            foreach (var p in candidates)
            {
                double arcParameter = ParameterOf(p);
                if (double.IsNaN(arcParameter)) continue;
                double lineParameter = line.Project(p);
                if (line.IsBound && (lineParameter < -1e-9 || lineParameter > 1 + 1e-9)) continue;
                overlaps.Add(new CurveOverlapPoint
                {
                    Type = CurveOverlapPointType.Intersection,
                    Point = p,
                    FirstParameter = swap ? lineParameter : arcParameter,
                    SecondParameter = swap ? arcParameter : lineParameter,
                });
            }
            return new CurveIntersectResult(overlaps.Count > 0 ? SetComparisonResult.Overlap : SetComparisonResult.Disjoint, overlaps);
        }
    }

    /// <summary>An ellipse arc: the points center + RadiusX cos a XDirection + RadiusY sin a YDirection for a from the start to the end parameter.</summary>
    public class Ellipse : Curve
    {
        private readonly double startParameter;
        private readonly double endParameter;

        private Ellipse(XYZ center, double radiusX, double radiusY, XYZ xDirection, XYZ yDirection, double startParameter, double endParameter)
        {
            Center = center;
            RadiusX = radiusX;
            RadiusY = radiusY;
            XDirection = xDirection;
            YDirection = yDirection;
            this.startParameter = startParameter;
            this.endParameter = endParameter;
        }

        /// <summary>The ellipse arc, or a circular arc when the radii are equal.</summary>
        public static Curve CreateCurve(XYZ center, double xRadius, double yRadius, XYZ xAxis, XYZ yAxis, double startParameter, double endParameter)
        {
            if (Math.Abs(xRadius - yRadius) < 1e-9) return Arc.Create(center, xRadius, startParameter, endParameter, xAxis, yAxis);
            if (xRadius <= 1e-9 || yRadius <= 1e-9) throw new ArgumentException("The radii must be positive.");
            if (endParameter <= startParameter || endParameter - startParameter > 2 * Math.PI + 1e-12) throw new ArgumentException("The parameters must span at most a full turn.");
            var x = xAxis.Normalize();
            var y = (yAxis - x * yAxis.DotProduct(x)).Normalize();
            if (x.IsZeroLength() || y.IsZeroLength()) throw new ArgumentException("The axes must be two independent vectors.");
            return new Ellipse(center, xRadius, yRadius, x, y, startParameter, endParameter);
        }

        public XYZ Center { get; }
        public double RadiusX { get; }
        public double RadiusY { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);

        /// <summary>The start and end angles in radians.</summary>
        public double GetEndParameter(int index) => index == 0 ? startParameter : endParameter;

        private XYZ PointAt(double angle) => Center + XDirection * (RadiusX * Math.Cos(angle)) + YDirection * (RadiusY * Math.Sin(angle));

        public override XYZ GetEndPoint(int index) => PointAt(index == 0 ? startParameter : endParameter);

        /// <summary>The length of a fine polyline along the arc.</summary>
        public override double Length
        {
            get
            {
                double length = 0;
                // This stub sums 720 chords, so the result is slightly shorter than the true arc
                // length, which Revit computes exactly.
                for (int i = 0; i < 720; i++) length += Evaluate(i / 720.0, true).DistanceTo(Evaluate((i + 1) / 720.0, true));
                return length;
            }
        }

        public override XYZ Evaluate(double parameter, bool normalized) =>
            PointAt(normalized ? startParameter + parameter * (endParameter - startParameter) : parameter);

        public override Curve CreateReversed() => new Ellipse(Center, RadiusX, RadiusY, XDirection, -YDirection, -endParameter, -startParameter);

        /// <summary>
        /// This stub keeps RadiusX and RadiusY and does not normalise the moved axes, so a scaling
        /// transform does not resize the ellipse as it would in Revit. Arc.CreateTransformed does
        /// scale its radius.
        /// </summary>
        public override Curve CreateTransformed(Transform transform) =>
            new Ellipse(transform.OfPoint(Center), RadiusX, RadiusY, transform.OfVector(XDirection), transform.OfVector(YDirection), startParameter, endParameter);

        public override IList<XYZ> Tessellate()
        {
            int count = Math.Max(2, (int)Math.Ceiling((endParameter - startParameter) / Tolerances.ArcStep));
            var points = new List<XYZ>();
            for (int i = 0; i <= count; i++) points.Add(Evaluate((double)i / count, true));
            return points;
        }

        /// <summary>
        /// This stub throws for any curve, whereas Revit intersects ellipses with other curves.
        /// </summary>
        public override CurveIntersectResult Intersect(Curve curve, CurveIntersectResultOption option) =>
            throw new NotSupportedException("Only lines and arcs intersect in this stand-in.");
    }
}
