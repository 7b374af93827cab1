// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): curves.
using System.Collections.Generic;

namespace Autodesk.DesignScript.Geometry
{
    public abstract class Curve : Geometry
    {
        public abstract Point StartPoint { get; }
        public abstract Point EndPoint { get; }
        public abstract double Length { get; }

        /// <summary>The point at a normalised parameter (0 at the start, 1 at the end).</summary>
        public abstract Point PointAtParameter(double parameter = 0.5);
    }

    public class Line : Curve
    {
        private readonly Point start;
        private readonly Point end;

        private Line(Point start, Point end) { this.start = start; this.end = end; }

        public static Line ByStartPointEndPoint(Point startPoint, Point endPoint) => new Line(startPoint, endPoint);

        public override Point StartPoint => start;
        public override Point EndPoint => end;
        public override double Length => start.DistanceTo(end);
        public Vector Direction => Vector.ByTwoPoints(start, end);

        public override Point PointAtParameter(double parameter = 0.5) => start.Add(Direction.Scale(parameter));

        internal override IEnumerable<Point> SamplePoints() { yield return start; yield return end; }

        public override string ToString() => $"Line(StartPoint = {start}, EndPoint = {end})";
    }
}
