// Stand-in for Dynamo's ProtoGeometry library (Autodesk.DesignScript.Geometry): poly-curves.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Geometry
{
    /// <summary>A chain of lines and arcs, each starting where the previous ends; its parameter runs along its length.</summary>
    public class PolyCurve : Curve
    {
        private readonly List<Curve> curves;

        internal PolyCurve(IEnumerable<Curve> curves)
        {
            this.curves = curves.SelectMany(c => c.Simple()).ToList();
            if (this.curves.Count == 0) throw new ArgumentException("A poly-curve needs at least one curve.");
        }

        /// <summary>Chains the curves end to start, reversing them where needed; ends closer than the tolerance are joined.
        /// With trimCurves, each open end of the chain is cut back by trimLength (when its curve is longer).</summary>
        public static PolyCurve ByJoinedCurves(IEnumerable<Curve> curves, double joinTolerance = 0.001, bool trimCurves = false, double trimLength = 0)
        {
            var pool = curves.Where(c => c != null).SelectMany(c => c.Simple()).ToList();
            if (pool.Count == 0) throw new ArgumentException("There are no curves to join.");
            double tol = Math.Max(joinTolerance, Eps);
            var chain = new List<Curve> { pool[0] };
            pool.RemoveAt(0);
            while (pool.Count > 0)
            {
                Point start = chain[0].StartPoint, end = chain[chain.Count - 1].EndPoint;
                int i = pool.FindIndex(c => new[] { c.StartPoint, c.EndPoint }.Any(p => p.DistanceTo(start) <= tol || p.DistanceTo(end) <= tol));
                if (i < 0) throw new ArgumentException("The curves do not join into one poly-curve.");
                var next = pool[i];
                pool.RemoveAt(i);
                if (next.StartPoint.DistanceTo(end) <= tol) chain.Add(next);
                else if (next.EndPoint.DistanceTo(end) <= tol) chain.Add(next.Reverse());
                else if (next.EndPoint.DistanceTo(start) <= tol) chain.Insert(0, next);
                else chain.Insert(0, next.Reverse());
            }
            // Snap lines onto their neighbours so that the chain is exactly connected.
            for (int i = 0; i < chain.Count; i++)
            {
                if (!(chain[i] is Line)) continue;
                Point s = i > 0 ? chain[i - 1].EndPoint : chain[i].StartPoint;
                Point e = i + 1 < chain.Count ? chain[i + 1].StartPoint :
                    chain.Count > 1 && chain[i].EndPoint.DistanceTo(chain[0].StartPoint) <= tol ? chain[0].StartPoint : chain[i].EndPoint;
                chain[i] = Line.ByStartPointEndPoint(s, e);
            }
            var result = new PolyCurve(chain);
            if (!trimCurves || trimLength <= 0 || result.IsClosed) return result;
            if (chain[0].Length > trimLength) chain[0] = chain[0].ExtendStart(-trimLength);
            if (chain[chain.Count - 1].Length > trimLength) chain[chain.Count - 1] = chain[chain.Count - 1].ExtendEnd(-trimLength);
            return new PolyCurve(chain);
        }

        public List<Curve> Curves() => curves.ToList();

        /// <summary>The planar surface bounded by this closed poly-curve.</summary>
        public Surface Patch() => Surface.ByPatch(this);

        public override Point StartPoint => curves[0].StartPoint;
        public override Point EndPoint => curves[curves.Count - 1].EndPoint;
        public override double Length => curves.Sum(c => c.Length);
        public override bool IsClosed => curves.Count == 1 ? curves[0].IsClosed : StartPoint.DistanceTo(EndPoint) <= Eps;

        public override Vector Normal
        {
            get
            {
                var n = Kernel.Newell(Polyline().Concat(new[] { EndPoint }).ToList());
                if (n.Length <= Eps * Eps) throw new InvalidOperationException("The poly-curve is straight: it has no normal.");
                return n.Normalized();
            }
        }

        /// <summary>The curve holding a normalised parameter, and the parameter along it.</summary>
        private (int Index, double Local) Locate(double t)
        {
            double s = Math.Max(0, Math.Min(1, t)) * Length;
            for (int i = 0; i < curves.Count; i++)
            {
                double len = curves[i].Length;
                if (s <= len || i == curves.Count - 1) return (i, Math.Max(0, Math.Min(1, s / len)));
                s -= len;
            }
            throw new InvalidOperationException();
        }

        private double Global(int index, double local) => (curves.Take(index).Sum(c => c.Length) + local * curves[index].Length) / Length;

        public override Point PointAtParameter(double parameter = 0.5)
        {
            var (i, t) = Locate(parameter);
            return curves[i].PointAtParameter(t);
        }

        public override Vector TangentAtParameter(double parameter = 0)
        {
            var (i, t) = Locate(parameter);
            return curves[i].TangentAtParameter(t);
        }

        public override Curve Reverse() => new PolyCurve(Enumerable.Reverse(curves).Select(c => c.Reverse()));

        internal override Curve Extend(double distance, bool atStart)
        {
            var list = curves.ToList();
            int i = atStart ? 0 : list.Count - 1;
            list[i] = atStart ? list[i].ExtendStart(distance) : list[i].ExtendEnd(distance);
            return new PolyCurve(list);
        }

        internal override Curve Trim(double t0, double t1)
        {
            var (i0, l0) = Locate(t0);
            var (i1, l1) = Locate(t1);
            if (i0 == i1) return curves[i0].Trim(l0, l1);
            var pieces = new List<Curve>();
            if (1 - l0 > 1e-12) pieces.Add(curves[i0].Trim(l0, 1));
            pieces.AddRange(curves.Skip(i0 + 1).Take(i1 - i0 - 1));
            if (l1 > 1e-12) pieces.Add(curves[i1].Trim(0, l1));
            return pieces.Count == 1 ? pieces[0] : new PolyCurve(pieces);
        }

        internal override double ParameterAt(Point point)
        {
            int best = Enumerable.Range(0, curves.Count).OrderBy(i => curves[i].ClosestTo(point).DistanceTo(point)).First();
            return Global(best, curves[best].ParameterAt(point));
        }

        internal override IEnumerable<double> HeightCritical(Vector direction) =>
            Enumerable.Range(0, curves.Count).SelectMany(i => curves[i].HeightCritical(direction).Select(t => Global(i, t))).ToList();

        internal override IEnumerable<Curve> Simple() => curves;

        internal override IEnumerable<Point> Polyline() => curves.SelectMany(c => c.Polyline());

        internal override Point ClosestTo(Point point) => curves.Select(c => c.ClosestTo(point)).OrderBy(p => p.DistanceTo(point)).First();

        /// <summary>The image of every curve; curves that shrink to a point (e.g. a vertical edge pulled onto a level) are dropped.</summary>
        internal override Geometry Map(Affine map) => new PolyCurve(curves.Where(c => !c.CollapsesUnder(map)).Select(c => (Curve)c.Map(map)));

        internal override IEnumerable<Point> SamplePoints() => curves.SelectMany(c => c.SamplePoints());

        public override Geometry[] Explode() => curves.ToArray<Geometry>();

        public override string ToString() => $"PolyCurve(NumberOfCurves = {curves.Count})";
    }
}
