using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using DynamoCoreExtensionsBTsut.SuppsDynCore.Geometry;

namespace DynamoCoreExtensionsBTsut
{
    /// <summary>
    /// Gives access to the boundary loops of Dynamo surfaces.
    /// </summary>
    public static class SuppsDynCoreApplier
    {
        /// <summary>
        /// The surface's outer boundaries and holes; with explodePolySurface each face of a poly-surface is an outer boundary of its own.
        /// </summary>
        public static SurfaceSuppsDynCore SuppsDynCore(this Surface surface, bool explodePolySurface = true)
        {
            return new SurfaceSuppsDynCore(surface, explodePolySurface);
        }
    }
}

namespace DynamoCoreExtensionsBTsut.SuppsDynCore.Geometry
{
    /// <summary>
    /// A surface split into its outer boundaries, each with its holes.
    /// </summary>
    public class SurfaceSuppsDynCore
    {
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Per outer boundary: the boundary loop first, then its holes.
        /// </summary>
        private readonly List<List<PolyCurve>> faces;

        internal SurfaceSuppsDynCore(Surface surface, bool explodePolySurface)
        {
            // Only a poly-surface is split, and only when asked; any other surface, or a
            // poly-surface kept whole, is one entry.
            var surfaces = explodePolySurface && surface is PolySurface polySurface ? polySurface.Faces : new[] { surface };
            // The first loop of each entry is treated as its outer boundary and the rest as holes.
            faces = surfaces.Select(s => Loops(s.PerimeterCurves())
                .Select(loop => PolyCurve.ByJoinedCurves(loop)).ToList()).ToList();
        }

        /// <summary>
        /// Curves that follow one another split into closed loops, in order.
        /// </summary>
        internal static List<List<Curve>> Loops(IEnumerable<Curve> curves)
        {
            var loops = new List<List<Curve>>();
            List<Curve> loop = null;
            foreach (var curve in curves)
            {
                // A new loop starts at the first curve and after every closed one.
                if (loop == null)
                {
                    loop = new List<Curve>();
                    loops.Add(loop);
                }
                loop.Add(curve);
                // A loop closes when a curve ends within 1e-3 of the loop's first start point.
                // Trailing curves that never close stay as a last open loop, and no curves give no
                // loops.
                if (curve.EndPoint.DistanceTo(loop[0].StartPoint) < 1e-3)
                {
                    loop = null;
                }
            }
            return loops;
        }

        public bool HasOpenings => faces.Any(f => f.Count > 1);

        public IReadOnlyList<PolyCurve> GetOuterPolyCurves() => faces.Select(f => f[0]).ToList();

        public IEnumerable<IEnumerable<PolyCurve>> GetInnerPolyCurves() => faces.Select(f => f.Skip(1));

        /// <summary>
        /// Each outer boundary as a surface without holes.
        /// </summary>
        public List<Surface> GetOuterSurfaces() => faces.Select(f => f[0].Patch()).ToList();

        /// <summary>
        /// The outer boundary as a surface without holes; null when there is no such boundary.
        /// </summary>
        public Surface GetOuterSurface(int index) => index >= 0 && index < faces.Count ? faces[index][0].Patch() : null;

        /// <summary>
        /// One surface per hole of the outer boundary.
        /// </summary>
        public List<Surface> GetInnerSurfaces(int outerIndex) =>
            outerIndex >= 0 && outerIndex < faces.Count ? faces[outerIndex].Skip(1).Select(loop => loop.Patch()).ToList() : new List<Surface>();

        /// <summary>
        /// True when the other surface has the same boundaries and holes.
        /// </summary>
        public bool IsEqual(Surface other)
        {
            if (other == null)
            {
                return false;
            }
            var otherFaces = new SurfaceSuppsDynCore(other, true).faces;
            // Counts are checked first because Zip stops at the shorter list. Entries are compared
            // in order, but loops within an entry in any order.
            bool equal = faces.Count == otherFaces.Count && faces.Zip(otherFaces, SameLoops).All(same => same);
            // Only the other surface's poly-curves are disposed; they were built just for this
            // comparison.
            otherFaces.SelectMany(f => f).ToList().ForEach(loop => loop.Dispose());
            return equal;
        }

        private static bool SameLoops(List<PolyCurve> loops, List<PolyCurve> others) =>
            loops.Count == others.Count && loops.All(loop => others.Any(other => SameVertices(loop, other)));

        private static bool SameVertices(PolyCurve loop, PolyCurve other)
        {
            var points = loop.Curves().Select(c => c.StartPoint).ToList();
            var otherPoints = other.Curves().Select(c => c.StartPoint).ToList();
            // Start points are matched as sets within Tolerance both ways, so curve order,
            // direction and shape between vertices are ignored.
            return points.Count == otherPoints.Count
                && points.All(p => otherPoints.Any(q => p.DistanceTo(q) < Tolerance))
                && otherPoints.All(q => points.Any(p => p.DistanceTo(q) < Tolerance));
        }
    }
}
