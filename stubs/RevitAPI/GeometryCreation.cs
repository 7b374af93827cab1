// Stand-in for the Revit API (Autodesk.Revit.DB): solids created from profiles (extrusions and sweeps) and the
// intersection of a solid with a curve.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>The material and graphics style of a created solid; the stand-in's solids carry neither.</summary>
    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>A prism: the planar profile (the first loop; the others are holes in it) moved along the direction by the distance (feet).</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions solidOptions)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("The profile has no loop.");
            if (extrusionDist <= 0 || extrusionDir.IsZeroLength()) throw new ArgumentException("The extrusion needs a direction and a positive distance.");
            return SolidBuilder.Extrude(profileLoops.Select(l => (IList<XYZ>)GeometryMath.Polygon(l)).ToList(), extrusionDir.Normalize() * extrusionDist);
        }

        /// <summary>
        /// The profile (its first loop) carried along the path: it lies at the point of the path curve's normalised parameter and,
        /// at each point of the path, is turned as the path's direction turns from there.
        /// </summary>
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops)
        {
            var curves = sweepPath.ToList();
            if (curves.Count == 0 || profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("The sweep needs a path and a profile.");
            var points = curves.SelectMany((c, i) => i == 0 ? c.Tessellate() : c.Tessellate().Skip(1)).ToList();
            XYZ Tangent(int i) => (points[Math.Min(i + 1, points.Count - 1)] - points[Math.Max(i - 1, 0)]).Normalize();
            var origin = curves[pathAttachmentCrvIdx].Evaluate(pathAttachmentParam, true);
            int start = points.Select((p, i) => (p.DistanceTo(origin), i)).Min().Item2;
            var profile = GeometryMath.Polygon(profileLoops[0]);
            var sections = new List<IList<XYZ>>();
            for (int i = 0; i < points.Count; i++)
            {
                var axis = Tangent(start).CrossProduct(Tangent(i));
                double angle = Math.Atan2(axis.GetLength(), Tangent(start).DotProduct(Tangent(i)));
                var turn = axis.IsZeroLength() ? Transform.Identity : Transform.CreateRotation(axis, angle);
                sections.Add(profile.Select(p => points[i] + turn.OfVector(p - origin)).ToList());
            }
            return SolidBuilder.Sweep(sections);
        }
    }

    public enum SolidCurveIntersectionMode { CurveSegmentsInside, CurveSegmentsOutside }

    public class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
    }

    /// <summary>The parts of a curve inside (or outside) a solid, as stretches of its length.</summary>
    public class SolidCurveIntersection
    {
        private readonly List<(double Start, double End)> segments;

        internal SolidCurveIntersection(List<(double Start, double End)> segments) { this.segments = segments; }

        public int SegmentCount => segments.Count;
    }

    public partial class Solid
    {
        private static readonly XYZ[] Rays = { new XYZ(0.2673, 0.5345, 0.8018), new XYZ(-0.6, 0.3, 0.742), new XYZ(0.41, -0.83, 0.38) };

        /// <summary>The stretches of the curve inside the solid (its boundary counts as inside), or outside it.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            bool inside = (options?.ResultType ?? SolidCurveIntersectionMode.CurveSegmentsInside) == SolidCurveIntersectionMode.CurveSegmentsInside;
            var points = curve.Tessellate();
            var segments = new List<(double Start, double End)>();
            double along = 0;
            for (int k = 0; k + 1 < points.Count; k++)
            {
                var a = points[k];
                var d = points[k + 1] - a;
                var cuts = new List<double> { 0, 1 };
                foreach (var face in faces)
                {
                    double den = d.DotProduct(face.FaceNormal);
                    if (Math.Abs(den) < 1e-12) continue;
                    double t = (face.Origin - a).DotProduct(face.FaceNormal) / den;
                    if (t > 0 && t < 1 && OnFace(face, a + d * t)) cuts.Add(t);
                }
                cuts.Sort();
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    if (cuts[i + 1] - cuts[i] < 1e-9 || Contains(a + d * ((cuts[i] + cuts[i + 1]) / 2)) != inside) continue;
                    double s = along + cuts[i] * d.GetLength(), e = along + cuts[i + 1] * d.GetLength();
                    if (segments.Count > 0 && Math.Abs(segments[segments.Count - 1].End - s) < 1e-9) segments[segments.Count - 1] = (segments[segments.Count - 1].Start, e);
                    else segments.Add((s, e));
                }
                along += d.GetLength();
            }
            return new SolidCurveIntersection(segments);
        }

        private static bool OnFace(PlanarFace face, XYZ p) => Where(face, p) >= 0;

        /// <summary>1 inside the face, 0 on its boundary, -1 off it.</summary>
        private static int Where(PlanarFace face, XYZ p)
        {
            var plane = Plane.CreateByNormalAndOrigin(face.FaceNormal, face.Origin);
            if (Math.Abs((p - plane.Origin).DotProduct(plane.Normal)) > Tolerances.Vertex) return -1;
            var local = GeometryMath.ToPlane(new[] { p }, plane)[0];
            return face.Polygons.Skip(1).Select(hole => -GeometryMath.Classify(local, GeometryMath.ToPlane(hole, plane)))
                .Aggregate(GeometryMath.Classify(local, GeometryMath.ToPlane(face.Polygons[0], plane)), Math.Min);
        }

        /// <summary>On a face, or inside by the parity of the faces a ray from the point crosses (a ray meeting an edge is
        /// replaced by the next one).</summary>
        private bool Contains(XYZ p)
        {
            if (faces.Any(f => OnFace(f, p))) return true;
            int crossings = 0;
            foreach (var ray in Rays)
            {
                crossings = 0;
                bool onEdge = false;
                foreach (var face in faces)
                {
                    double den = ray.DotProduct(face.FaceNormal);
                    if (Math.Abs(den) < 1e-12) continue;
                    double s = (face.Origin - p).DotProduct(face.FaceNormal) / den;
                    int where = s > 0 ? Where(face, p + ray * s) : -1;
                    onEdge |= where == 0;
                    if (where > 0) crossings++;
                }
                if (!onEdge) break;
            }
            return crossings % 2 == 1;
        }
    }
}
