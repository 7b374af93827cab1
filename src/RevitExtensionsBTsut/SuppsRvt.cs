using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitExtensionsBTsut
{
    /// <summary>
    /// Helpers on Revit host elements.
    /// </summary>
    public static class SuppsRvtApplier
    {
        public static HostObjectSuppsRvt SuppsRvt(this HostObject hostObject) => new HostObjectSuppsRvt(hostObject);
    }

    /// <summary>
    /// A wall or floor with the openings cut in it.
    /// </summary>
    public class HostObjectSuppsRvt
    {
        private readonly HostObject hostObject;

        internal HostObjectSuppsRvt(HostObject hostObject) { this.hostObject = hostObject; }

        /// <summary>
        /// The boundary of each opening cut in the host.
        /// </summary>
        public IList<CurveLoop> GetElementCutOuts() =>
            hostObject.FindInserts(true, false, false, false)
                .Select(id => hostObject.Document.GetElement(id))
                .OfType<Opening>()
                .Select(opening => CurveLoop.Create(opening.IsRectBoundary ? Rectangle(opening.BoundaryRect) : opening.BoundaryCurves.Cast<Curve>().ToList()))
                .ToList();

        /// <summary>
        /// The sides of a rectangular wall opening from two opposite corners: two horizontal and two vertical lines.
        /// </summary>
        private static IList<Curve> Rectangle(IList<XYZ> corners)
        {
            // b takes c's plan position at a's height, and d takes a's plan position at c's
            // height. Example: a (0,0,0), c (2,0,3) give b (2,0,0), d (0,0,3).
            XYZ a = corners[0], c = corners[1], b = new XYZ(c.X, c.Y, a.Z), d = new XYZ(a.X, a.Y, c.Z);
            return new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) };
        }

        /// <summary>
        /// The host's solids as if nothing were cut in them: each rebuilt from its largest face's outer boundary (the holes left
        /// out) moved through the solid's thickness.
        /// </summary>
        public IList<Solid> GetGeometryWithoutCutOuts()
        {
            var solids = new List<Solid>();
            // Only top-level solids are read; instances are not unpacked here, unlike
            // GetRvtElementSolids.
            var geometry = hostObject.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (geometry == null)
                return solids;

            foreach (var solid in geometry.OfType<Solid>().Where(s => s.Volume > 0))
            {
                // The largest planar face is taken as one side of the solid. First throws when a
                // solid has no planar face.
                var face = solid.Faces.Cast<Face>().OfType<PlanarFace>().OrderByDescending(f => f.Area).First();
                // Measures each edge start's depth behind the face against its normal. Example:
                // face at z 0.5, normal +z, far side at z 0: depth 0.5.
                double thickness = solid.Edges.Cast<Edge>().Max(e => (face.Origin - e.Evaluate(0)).DotProduct(face.FaceNormal));
                // Only the first edge loop is kept, so holes are not extruded. The extrusion runs
                // against the normal, back through the solid.
                solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { face.GetEdgesAsCurveLoops()[0] }, face.FaceNormal.Negate(), thickness,
                    new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId)));
            }
            return solids;
        }
    }
}
