// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): circle arcs and ellipse arcs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>The shape shared by arcs and ellipse arcs: C + A cos θ + B sin θ for θ from T0 over Sweep (radians),
    /// with perpendicular semi-axes A and B (equal lengths for a circle); the curve turns about A × B.</summary>
    internal sealed class Conic
    {
        public readonly Point C;
        public readonly Vector A, B;
        public readonly double T0, Sweep;

        public Conic(Point c, Vector a, Vector b, double t0, double sweep)
        {
            // Turn conjugate semi-diameters into the principal axes, shifting the parameter to keep every point.
            double tau = 0.5 * Math.Atan2(2 * a.Dot(b), a.Dot(a) - b.Dot(b));
            double cs = Math.Cos(tau), sn = Math.Sin(tau);
            C = c;
            A = a.Scale(cs).Add(b.Scale(sn));
            B = a.Scale(-sn).Add(b.Scale(cs));
            T0 = t0 - tau;
            Sweep = Math.Min(sweep, 2 * Math.PI);
        }

        public static Conic Of(Curve curve) => ((ConicCurve)curve).Conic;

        public bool IsCircle => Math.Abs(A.Length - B.Length) <= 1e-9 * Math.Max(A.Length, B.Length);
        public bool IsClosed => Sweep >= 2 * Math.PI - 1e-12;
        public Vector Normal => A.Cross(B).Normalized();
        private double AngleTolerance => Geometry.Eps / Math.Max(A.Length, B.Length);

        public Point At(double theta) => C.Add(A.Scale(Math.Cos(theta))).Add(B.Scale(Math.Sin(theta)));
        public Point AtParam(double t) => At(T0 + t * Sweep);
        public Vector Derivative(double theta) => A.Scale(-Math.Sin(theta)).Add(B.Scale(Math.Cos(theta)));

        public double Length => IsCircle ? A.Length * Sweep : ArcLength(T0, Sweep);

        /// <summary>Length from θ over a signed angle, by 5-point Gauss–Legendre on 64 panels.</summary>
        private double ArcLength(double theta, double delta)
        {
            double[] x = { 0, -0.5384693101056831, 0.5384693101056831, -0.9061798459386640, 0.9061798459386640 };
            double[] w = { 0.5688888888888889, 0.4786286704993665, 0.4786286704993665, 0.2369268850561891, 0.2369268850561891 };
            double h = delta / 64, sum = 0;
            for (int i = 0; i < 64; i++)
                for (int k = 0; k < 5; k++) sum += w[k] * Derivative(theta + h * (i + 0.5 + x[k] / 2)).Length;
            return sum * h / 2;
        }

        /// <summary>The normalised parameter of an angle, if it falls inside the sweep.</summary>
        public double? InRange(double theta, double tolerance)
        {
            double d = Kernel.Mod2Pi(theta - T0);
            if (d <= Sweep + tolerance) return Math.Min(d, Sweep) / Sweep;
            return d >= 2 * Math.PI - tolerance ? 0 : (double?)null;
        }

        private double AngleOf(Point p)
        {
            var v = Vector.ByTwoPoints(C, p);
            return Math.Atan2(v.Dot(B) / B.Dot(B), v.Dot(A) / A.Dot(A));
        }

        public double ParamClosest(Point p) => InRange(AngleOf(p), AngleTolerance) ??
            (AtParam(0).DistanceTo(p) <= AtParam(1).DistanceTo(p) ? 0 : 1);

        public Point Closest(Point p)
        {
            if (!IsCircle) return AtParam(Kernel.LocalMinima(t => AtParam(t).DistanceTo(p), 64).OrderBy(m => m.F).First().T);
            var n = Normal;
            var q = p.Subtract(n.Scale(Vector.ByTwoPoints(C, p).Dot(n)));
            if (q.DistanceTo(C) < 1e-12) return AtParam(0);
            var t = InRange(AngleOf(q), 0);
            if (t.HasValue) return AtParam(t.Value);
            return AtParam(0).DistanceTo(p) <= AtParam(1).DistanceTo(p) ? AtParam(0) : AtParam(1);
        }

        /// <summary>The parameters where the point's height along n equals k.</summary>
        public IEnumerable<double> ParamsAtHeight(Vector n, double k) =>
            Kernel.SolveCosSin(A.Dot(n), B.Dot(n), C.AsVector().Dot(n) - k).Select(th => InRange(th, AngleTolerance)).Where(t => t.HasValue).Select(t => t.Value);

        /// <summary>The parameters where the height along n is extremal.</summary>
        public IEnumerable<double> Critical(Vector n)
        {
            double a = A.Dot(n), b = B.Dot(n);
            if (a * a + b * b < 1e-24) yield break;
            double th = Math.Atan2(b, a);
            foreach (var t in new[] { InRange(th, 0), InRange(th + Math.PI, 0) })
                if (t.HasValue) yield return t.Value;
        }

        public IEnumerable<Point> Extremes() =>
            new[] { 0.0, 1.0 }.Concat(new[] { Vector.XAxis(), Vector.YAxis(), Vector.ZAxis() }.SelectMany(Critical)).Select(AtParam);

        public Conic Map(Affine map) => new Conic(map.Apply(C), map.Apply(A), map.Apply(B), T0, Sweep);
        public Conic Reversed() => new Conic(C, A, B.Reverse(), -(T0 + Sweep), Sweep);
        public Conic Sub(double t0, double t1) => new Conic(C, A, B, T0 + t0 * Sweep, (t1 - t0) * Sweep);

        /// <summary>Prolonged by a length at one end (Newton on the arc length for ellipses).</summary>
        public Conic Extended(double distance, bool atStart)
        {
            double theta = atStart ? T0 : T0 + Sweep, sign = atStart ? -1 : 1;
            double delta = distance / Derivative(theta).Length;
            for (int i = 0; i < 6 && !IsCircle; i++)
                delta += (distance - ArcLength(theta, sign * delta) * sign) / Derivative(theta + sign * delta).Length;
            double sweep = Math.Min(Sweep + delta, 2 * Math.PI);
            if (sweep <= 1e-12) throw new ArgumentException("The curve would be shortened to nothing.");
            return atStart ? new Conic(C, A, B, T0 + Sweep - sweep, sweep) : new Conic(C, A, B, T0, sweep);
        }

        public IEnumerable<Point> Polyline()
        {
            int n = Math.Max(2, (int)Math.Ceiling(Sweep / (Math.PI / 36)));
            for (int i = 0; i < n; i++) yield return AtParam((double)i / n);
        }

        /// <summary>The arc or ellipse arc with this shape.</summary>
        public Curve ToCurve()
        {
            if (A.Cross(B).Length <= Geometry.Eps * Math.Max(A.Length, B.Length)) throw new ArgumentException("The arc degenerates to a segment.");
            return IsCircle ? new Arc(this) : (Curve)new EllipseArc(this);
        }
    }

    /// <summary>A curve along a conic: a circle arc or an ellipse arc.</summary>
    public abstract class ConicCurve : Curve
    {
        internal readonly Conic Conic;

        internal ConicCurve(Conic conic) { Conic = conic; }

        public override Point StartPoint => Conic.AtParam(0);
        public override Point EndPoint => Conic.AtParam(1);
        public override double Length => Conic.Length;
        public override bool IsClosed => Conic.IsClosed;
        public override Vector Normal => Conic.Normal;
        public override Point PointAtParameter(double parameter = 0.5) => Conic.AtParam(parameter);
        public override Vector TangentAtParameter(double parameter = 0) => Conic.Derivative(Conic.T0 + parameter * Conic.Sweep).Normalized();
        internal override IEnumerable<double> HeightCritical(Vector direction) => Conic.Critical(direction);
        internal override IEnumerable<Point> Polyline() => Conic.Polyline();
        internal override Point ClosestTo(Point point) => Conic.Closest(point);
        internal override Geometry Map(Affine map) => Conic.Map(map).ToCurve();
        internal override IEnumerable<Point> SamplePoints() => Conic.Extremes();
    }

    /// <summary>A circle arc (a full circle when its sweep is 360°).</summary>
    public class Arc : ConicCurve
    {
        internal Arc(Conic conic) : base(conic) { }

        /// <summary>The arc from the first point through the second to the third.</summary>
        public static Arc ByThreePoints(Point firstPoint, Point secondPoint, Point thirdPoint)
        {
            Vector a = Vector.ByTwoPoints(firstPoint, secondPoint), b = Vector.ByTwoPoints(firstPoint, thirdPoint), n = a.Cross(b);
            double nn = n.Dot(n);
            if (nn <= Math.Pow(1e-9 * a.Length * b.Length, 2) || a.Length < Eps || b.Length < Eps)
                throw new ArgumentException("The points are collinear: they do not define an arc.");
            var center = firstPoint.Add(b.Cross(n).Scale(a.Dot(a)).Add(n.Cross(a).Scale(b.Dot(b))).Scale(1 / (2 * nn)));
            var x = Vector.ByTwoPoints(center, firstPoint);
            var y = n.Normalized().Cross(x);
            var v = Vector.ByTwoPoints(center, thirdPoint);
            double sweep = Kernel.Mod2Pi(Math.Atan2(v.Dot(y), v.Dot(x)));
            return new Arc(new Conic(center, x, y, 0, sweep));
        }

        public override Curve Reverse() => new Arc(Conic.Reversed());
        internal override Curve Extend(double distance, bool atStart) => new Arc(Conic.Extended(distance, atStart));
        internal override Curve Trim(double t0, double t1) => new Arc(Conic.Sub(t0, t1));
        internal override double ParameterAt(Point point) => Conic.ParamClosest(point);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "Arc(Normal = {0}, CenterPoint = {1}, Radius = {2:0.000}, SweepAngle = {3:0.000})", Normal, Conic.C, Conic.A.Length, Conic.Sweep * 180 / Math.PI);
    }

    /// <summary>An arc of an ellipse.</summary>
    public class EllipseArc : ConicCurve
    {
        internal EllipseArc(Conic conic) : base(conic) { }

        /// <summary>The arc of the ellipse centred on the plane's origin with its radii along the plane's X and Y axes, angles in degrees.</summary>
        public static EllipseArc ByPlaneRadiiAngles(Plane plane, double xRadius, double yRadius, double startAngle, double sweepAngle)
        {
            if (xRadius <= Eps || yRadius <= Eps || sweepAngle <= 0) throw new ArgumentException("The radii and the sweep must be positive.");
            return new EllipseArc(new Conic(plane.Origin, plane.XAxis.Normalized().Scale(xRadius), plane.YAxis.Normalized().Scale(yRadius),
                startAngle * Math.PI / 180, sweepAngle * Math.PI / 180));
        }

        public override Curve Reverse() => new EllipseArc(Conic.Reversed());
        internal override Curve Extend(double distance, bool atStart) => new EllipseArc(Conic.Extended(distance, atStart));
        internal override Curve Trim(double t0, double t1) => new EllipseArc(Conic.Sub(t0, t1));
        internal override double ParameterAt(Point point) => Conic.ParamClosest(Conic.Closest(point));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "EllipseArc(Normal = {0}, CenterPoint = {1}, MajorAxis = {2}, MinorAxis = {3}, SweepAngle = {4:0.000})",
            Normal, Conic.C, Conic.A, Conic.B, Conic.Sweep * 180 / Math.PI);
    }
}
