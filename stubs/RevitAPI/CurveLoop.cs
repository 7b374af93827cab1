// Stand-in for the Revit API (Autodesk.Revit.DB): planes, loops of curves and curve arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Plane
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec)
        {
            Origin = origin;
            XVec = xVec;
            YVec = yVec;
            Normal = xVec.CrossProduct(yVec).Normalize();
        }

        public XYZ Origin { get; }
        public XYZ Normal { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            var n = normal.Normalize();
            if (n.IsZeroLength()) throw new ArgumentException("The normal is a zero vector.");
            var x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n).Normalize() : XYZ.BasisY.CrossProduct(n).Normalize();
            return new Plane(origin, x, n.CrossProduct(x));
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY)
        {
            var x = basisX.Normalize();
            var y = (basisY - x * basisY.DotProduct(x)).Normalize();
            if (x.IsZeroLength() || y.IsZeroLength()) throw new ArgumentException("The basis vectors must be independent.");
            return new Plane(origin, x, y);
        }

        /// <summary>A point's coordinates in the plane and its signed distance from it.</summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            var d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = d.DotProduct(Normal);
        }
    }

    /// <summary>A chain of curves, each starting where the previous one ends.</summary>
    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var curve in curves) loop.Append(curve);
            return loop;
        }

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original.curves);

        /// <summary>Adds a curve at the end; it must start where the loop ends.</summary>
        public void Append(Curve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (!curve.IsBound) throw new ArgumentException("The curve is unbound.");
            if (curves.Count > 0 && !curves[curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), Tolerances.Vertex))
            {
                throw new ArgumentException("The curve does not start where the loop ends.");
            }
            if (curves.Count > 0 && !IsOpen()) throw new ArgumentException("The loop is already closed.");
            curves.Add(curve);
        }

        public int NumberOfCurves() => curves.Count;

        public bool IsOpen() =>
            curves.Count == 0 || !curves[curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curves[0].GetEndPoint(0), Tolerances.Vertex) ||
            (curves.Count == 1 && !(curves[0] is Arc arc && arc.IsClosedCircle));

        public double GetExactLength() => curves.Sum(c => c.Length);

        public bool HasPlane() => GetPlane() != null;

        /// <summary>The plane of the loop (its normal follows the loop counterclockwise), or null when the loop is not planar.</summary>
        public Plane GetPlane()
        {
            var polygon = GeometryMath.Polygon(curves);
            if (curves.Count > 0 && IsOpen()) polygon.Add(curves[curves.Count - 1].GetEndPoint(1));
            return GeometryMath.PlaneOf(polygon);
        }

        /// <summary>True when the loop is four lines in the plane, each at a right angle to the next.</summary>
        public bool IsRectangular(Plane plane)
        {
            if (plane == null || curves.Count != 4 || IsOpen() || !curves.All(c => c is Line)) return false;
            foreach (var curve in curves)
            {
                for (int end = 0; end < 2; end++)
                {
                    if (Math.Abs((curve.GetEndPoint(end) - plane.Origin).DotProduct(plane.Normal)) > Tolerances.Vertex) return false;
                }
            }
            for (int i = 0; i < 4; i++)
            {
                var a = ((Line)curves[i]).Direction;
                var b = ((Line)curves[(i + 1) % 4]).Direction;
                if (Math.Abs(a.DotProduct(b)) > 1e-6) return false;
            }
            return true;
        }

        public void Transform(Transform transform)
        {
            var moved = curves.Select(c => c.CreateTransformed(transform)).ToList();
            curves.Clear();
            curves.AddRange(moved);
        }

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An ordered list of curves (enumerable without a type, as in Revit).</summary>
    public class CurveArray : IEnumerable
    {
        private readonly List<Curve> curves = new List<Curve>();

        public void Append(Curve curve) => curves.Add(curve ?? throw new ArgumentNullException(nameof(curve)));

        public IEnumerator GetEnumerator() => curves.GetEnumerator();
    }

    /// <summary>An ordered list of curve arrays (enumerable without a type, as in Revit).</summary>
    public class CurveArrArray : IEnumerable
    {
        private readonly List<CurveArray> arrays = new List<CurveArray>();

        public void Append(CurveArray curveArray) => arrays.Add(curveArray ?? throw new ArgumentNullException(nameof(curveArray)));

        public IEnumerator GetEnumerator() => arrays.GetEnumerator();
    }
}
