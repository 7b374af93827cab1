// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>A bounded curve with a normalised parameter: 0 at the start, 1 at the end.</summary>
    public abstract class Curve : Geometry
    {
        public abstract Point StartPoint { get; }
        public abstract Point EndPoint { get; }
        public abstract double Length { get; }

        public virtual bool IsClosed => false;

        /// <summary>The normal of the plane holding the curve.</summary>
        public abstract Vector Normal { get; }

        /// <summary>The point at a normalised parameter (0 at the start, 1 at the end).</summary>
        public abstract Point PointAtParameter(double parameter = 0.5);

        /// <summary>The unit tangent at a normalised parameter.</summary>
        public abstract Vector TangentAtParameter(double parameter = 0);

        /// <summary>The same curve run from its end to its start.</summary>
        public abstract Curve Reverse();

        /// <summary>The curve prolonged before its start by a length (a negative length shortens it).</summary>
        public Curve ExtendStart(double distance) => Extend(distance, true);

        /// <summary>The curve prolonged after its end by a length (a negative length shortens it).</summary>
        public Curve ExtendEnd(double distance) => Extend(distance, false);

        /// <summary>The curve projected perpendicularly onto a plane (an arc in a tilted plane becomes an ellipse arc).</summary>
        public Curve PullOntoPlane(Plane plane) => (Curve)Map(Affine.Projection(plane.Origin, plane.Normal, plane.Normal));

        /// <summary>The curve projected along a direction onto a plane or a surface (on a surface, only the parts that land on it).</summary>
        public Geometry[] Project(Geometry baseGeometry, Vector direction)
        {
            Plane plane = baseGeometry as Plane;
            Surface surface = baseGeometry as Surface;
            if (baseGeometry is PolySurface poly) return Kernel.Dedup(poly.Faces.SelectMany(f => Project(f, direction)));
            if (plane == null && surface == null) throw new ArgumentException($"Projection onto a {baseGeometry.GetType().Name} is not supported.");
            Point origin = plane != null ? plane.Origin : surface.O;
            Vector normal = plane != null ? plane.Normal : surface.N;
            if (Math.Abs(direction.Normalized().Dot(normal)) < 1e-12) return new Geometry[0];
            var map = Affine.Projection(origin, normal, direction);
            Geometry image = CollapsesUnder(map) ? map.Apply(StartPoint) : Map(map);
            return surface != null ? Kernel.Intersect(image, surface) : new[] { image };
        }

        internal abstract Curve Extend(double distance, bool atStart);

        /// <summary>The piece between two normalised parameters.</summary>
        internal abstract Curve Trim(double t0, double t1);

        /// <summary>The normalised parameter of the curve's point closest to a point.</summary>
        internal abstract double ParameterAt(Point point);

        /// <summary>The parameters where the height along a direction is extremal inside the curve (none for lines).</summary>
        internal virtual IEnumerable<double> HeightCritical(Vector direction) => Enumerable.Empty<double>();

        /// <summary>The lines, arcs and ellipse arcs the curve is made of.</summary>
        internal virtual IEnumerable<Curve> Simple() { yield return this; }

        /// <summary>Points along the curve, the end excluded (arcs in steps of at most 5°).</summary>
        internal abstract IEnumerable<Point> Polyline();

        internal bool CollapsesUnder(Affine map)
        {
            var p = map.Apply(StartPoint);
            return new[] { 0.25, 0.5, 0.75, 1 }.All(t => map.Apply(PointAtParameter(t)).DistanceTo(p) <= Eps);
        }
    }

    public class Line : Curve
    {
        private readonly Point start;
        private readonly Point end;

        private Line(Point start, Point end) { this.start = start; this.end = end; }

        public static Line ByStartPointEndPoint(Point startPoint, Point endPoint)
        {
            if (startPoint.DistanceTo(endPoint) < Eps) throw new ArgumentException("The start and end points coincide: a line needs two distinct points.");
            return new Line(startPoint, endPoint);
        }

        public static Line ByStartPointDirectionLength(Point startPoint, Vector direction, double length = 1) =>
            ByStartPointEndPoint(startPoint, startPoint.Add(direction.Normalized().Scale(length)));

        public override Point StartPoint => start;
        public override Point EndPoint => end;
        public override double Length => start.DistanceTo(end);

        /// <summary>The vector from the start to the end.</summary>
        public Vector Direction => Vector.ByTwoPoints(start, end);

        public override Vector Normal => throw new InvalidOperationException("A line lies in many planes: it has no normal.");

        public override Point PointAtParameter(double parameter = 0.5) => start.Add(Direction.Scale(parameter));

        public override Vector TangentAtParameter(double parameter = 0) => Direction.Normalized();

        public override Curve Reverse() => new Line(end, start);

        internal override Curve Extend(double distance, bool atStart)
        {
            var step = Direction.Normalized().Scale(distance);
            return atStart ? ByStartPointEndPoint(start.Subtract(step), end) : ByStartPointEndPoint(start, end.Add(step));
        }

        internal override Curve Trim(double t0, double t1) => new Line(PointAtParameter(t0), PointAtParameter(t1));

        internal override double ParameterAt(Point point) =>
            Math.Max(0, Math.Min(1, Vector.ByTwoPoints(start, point).Dot(Direction) / Direction.Dot(Direction)));

        internal override Point ClosestTo(Point point) => PointAtParameter(ParameterAt(point));

        internal override Geometry Map(Affine map) => ByStartPointEndPoint(map.Apply(start), map.Apply(end));

        internal override IEnumerable<Point> Polyline() { yield return start; }

        internal override IEnumerable<Point> SamplePoints() { yield return start; yield return end; }

        public override string ToString() => $"Line(StartPoint = {start}, EndPoint = {end})";
    }
}
