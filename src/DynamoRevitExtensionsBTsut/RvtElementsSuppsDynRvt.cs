using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using DynamoCoreExtensionsBTsut.SuppsDynCore.Geometry;
using Revit.GeometryConversion;
using DB = Autodesk.Revit.DB;

namespace DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt
{
    /// <summary>
    /// Helpers on Revit elements and geometry used by Dynamo nodes.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// One absolute tolerance serves distances, dot products and cross-product lengths. It is a
        /// length in model units for points and a pure number for unit vectors.
        /// </summary>
        private const double Tolerance = 1e-6;

        /// <summary>
        /// Why a surface can or cannot be the outline of an analytical panel.
        /// </summary>
        public enum SurfaceValidForAnalyticalPanelStatusEnum
        {
            Valid = 0,
            ParentClassNonTransferableToSurface,
            NotValidForRevit,
            ContainsInvalidInteriorOpenings,
            InvalidForAnalyticalPanel,
        }

        /// <summary>
        /// A representative point: a curve's start (end 0), end (end 1) or middle (-1); a surface's first boundary vertex (0),
        /// the end of its first edge (1) or its middle (-1); a point itself.
        /// </summary>
        public static Point GetDefaultPoint(this Autodesk.DesignScript.Geometry.Geometry geometry, int end = -1)
        {
            switch (geometry)
            {
                case Point point:
                    return point;
                case Curve curve:
                    // Any end other than 0 or 1 gives the point at parameter 0.5, not only -1.
                    return end == 0 ? curve.StartPoint : end == 1 ? curve.EndPoint : curve.PointAtParameter(0.5);
                case Surface surface:
                    // The first perimeter curve is read even when the middle is asked for, so a
                    // surface without perimeter curves throws here whatever end is.
                    var edge = surface.PerimeterCurves()[0];
                    return end == 0 ? edge.StartPoint : end == 1 ? edge.EndPoint : surface.PointAtParameter(0.5, 0.5);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A representative direction: a curve's unit tangent at its start (end 0), end (end 1) or middle (-1); a surface's normal.
        /// </summary>
        public static Vector GetDefaultNormal(this Autodesk.DesignScript.Geometry.Geometry geometry, int end = -1)
        {
            switch (geometry)
            {
                case Curve curve:
                    // As for points, any end other than 0 or 1 means parameter 0.5.
                    return curve.TangentAtParameter(end == 0 ? 0 : end == 1 ? 1 : 0.5);
                case Surface surface:
                    // A surface's normal is always taken at the middle of its parameter space; end
                    // is ignored.
                    return surface.NormalAtParameter(0.5, 0.5);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The point projected onto the plane along its normal.
        /// </summary>
        public static Point ProjectOnPlane(this Point point, Plane plane)
        {
            return ProjectOnPlane(point, plane, plane.Normal);
        }

        /// <summary>
        /// The point projected onto the plane along a direction; null when the direction is parallel to the plane.
        /// </summary>
        public static Point ProjectOnPlane(this Point point, Plane plane, Vector direction)
        {
            // Neither vector is normalised, so this dot product and the parallel test scale with
            // both lengths; a very short direction is taken as parallel sooner.
            double along = direction.Dot(plane.Normal);
            if (Math.Abs(along) < Tolerance)
            {
                return null;
            }
            // Example: point (0,0,5), plane origin (0,0,0), normal (0,0,1), direction (0,0,-2):
            // along = -2, the dot product is -5, t = 2.5, and the result is (0,0,0).
            double t = Vector.ByTwoPoints(point, plane.Origin).Dot(plane.Normal) / along;
            return point.Add(direction.Scale(t));
        }

        /// <summary>
        /// The Revit point projected onto the Revit plane along a direction; null when the direction is parallel to the plane.
        /// </summary>
        public static DB.XYZ ProjectOnPlane(this DB.XYZ point, DB.Plane plane, DB.XYZ direction)
        {
            double along = direction.DotProduct(plane.Normal);
            if (Math.Abs(along) < Tolerance)
            {
                return null;
            }
            // Same formula as the Dynamo overload: point + direction·((origin − point)·n /
            // (direction·n)).
            return point + direction * ((plane.Origin - point).DotProduct(plane.Normal) / along);
        }

        /// <summary>
        /// The vector's component in the plane.
        /// </summary>
        public static Vector ProjectVec(this Vector vector, Plane plane)
        {
            // Subtracting (v·n)n removes the normal part only when n has unit length; IsOn
            // normalises it, this does not. Example: (1,2,3) with n (0,0,1) gives (1,2,0).
            return vector.Subtract(plane.Normal.Scale(vector.Dot(plane.Normal)));
        }

        /// <summary>
        /// Whether the point lies on the plane.
        /// </summary>
        public static bool IsOn(this Plane plane, Point point)
        {
            // The normal is normalised, so the tolerance is a distance from the plane.
            return Math.Abs(Vector.ByTwoPoints(plane.Origin, point).Dot(plane.Normal.Normalized())) < Tolerance;
        }

        public static bool IsAlmostParallel(this Vector vector, Vector other)
        {
            // For unit vectors the cross length is the sine of the angle between them, so opposite
            // directions also count as parallel.
            return vector.Normalized().Cross(other.Normalized()).Length < Tolerance;
        }

        public static bool IsVertical(this Curve curve)
        {
            // Only straight lines can be vertical; a line pointing down counts as well.
            return curve is Line line && line.Direction.IsAlmostParallel(Vector.ZAxis());
        }

        public static bool IsHorizontal(this Curve curve)
        {
            // Besides the ends, only the midpoint is checked on a non-line. For a planar curve
            // such as an arc, three points at one height fix a horizontal plane.
            return Math.Abs(curve.StartPoint.Z - curve.EndPoint.Z) < Tolerance
                && (curve is Line || Math.Abs(curve.PointAtParameter(0.5).Z - curve.StartPoint.Z) < Tolerance);
        }

        /// <summary>
        /// The line where the two planes meet, one unit long from its point nearest to the first plane's origin; null for parallel planes.
        /// </summary>
        public static Line IntersectPlane(this Plane plane, Plane other)
        {
            // n1 × n2 lies in both planes; its length is zero for parallel planes.
            var direction = plane.Normal.Cross(other.Normal);
            if (direction.Length < Tolerance)
            {
                return null;
            }
            // The point of the line nearest to the first origin: on both planes, moved only across the line.
            var toOther = direction.Cross(plane.Normal).Normalized();
            // With unit normals, the dot product of this direction and the other normal equals |n1
            // × n2|, the value just checked. So this projection does not hit the parallel case.
            var origin = plane.Origin.ProjectOnPlane(other, toOther);
            // Length 1 only gives the line a direction. Swapping the planes reverses it.
            return Line.ByStartPointDirectionLength(origin, direction.Normalized(), 1);
        }

        /// <summary>
        /// The angle between the two planes, in degrees (0 to 90).
        /// </summary>
        public static double GetAngleBetweenPlane(this Plane plane, Plane other)
        {
            double angle = plane.Normal.AngleWithVector(other.Normal);
            // Normals pointing opposite ways describe the same planes, so the angle is folded.
            // Example: 120° becomes 60°.
            return angle > 90 ? 180 - angle : angle;
        }

        /// <summary>
        /// Where the geometry meets the plane; with extend a line is taken as unbounded.
        /// </summary>
        public static List<Autodesk.DesignScript.Geometry.Geometry> IntersectGeometryWithPlane(this Autodesk.DesignScript.Geometry.Geometry geometry, Plane plane, bool extend)
        {
            // Only a Line is extended. Other curves are always intersected as they are.
            if (extend && geometry is Line line)
            {
                var point = line.StartPoint.ProjectOnPlane(plane, line.Direction);
                // A line parallel to the plane gives an empty list, even when it lies in the
                // plane.
                return point == null ? new List<Autodesk.DesignScript.Geometry.Geometry>() : new List<Autodesk.DesignScript.Geometry.Geometry> { point };
            }
            return geometry.Intersect(plane).ToList();
        }

        /// <summary>
        /// The geometry projected onto the plane along the plane's normal.
        /// </summary>
        public static Autodesk.DesignScript.Geometry.Geometry PullGeometryOntoPlane(this Autodesk.DesignScript.Geometry.Geometry geometry, Plane plane)
        {
            switch (geometry)
            {
                case Point point:
                    return point.ProjectOnPlane(plane);
                case Curve curve:
                    return curve.PullOntoPlane(plane);
                case Surface surface:
                    // surface is typed Surface here, so the Surface overload below is called
                    // rather than this method again.
                    return surface.PullGeometryOntoPlane(plane);
                default:
                    // Geometry other than points, curves and surfaces gives null.
                    return null;
            }
        }

        /// <summary>
        /// The surface projected onto the plane along the plane's normal, holes included.
        /// </summary>
        public static Surface PullGeometryOntoPlane(this Surface surface, Plane plane)
        {
            // Each loop is rebuilt from its projected curves. The first loop is the patch outline,
            // and all loops, the first included, trim it. No loops means loops[0] throws.
            var loops = SurfaceSuppsDynCore.Loops(surface.PerimeterCurves()).Select(loop => PolyCurve.ByJoinedCurves(loop.Select(c => c.PullOntoPlane(plane)))).ToList();
            return Surface.ByPatch(loops[0]).TrimWithEdgeLoops(loops);
        }

        /// <summary>
        /// The outer boundary of the surface as a Revit curve loop, in feet.
        /// </summary>
        public static DB.CurveLoop ToCurveLoop(this Surface surface)
        {
            // Only the first loop is converted, so openings in the surface never reach the Revit
            // loop.
            return DB.CurveLoop.Create(SurfaceSuppsDynCore.Loops(surface.PerimeterCurves())[0].Select(c => c.ToRevitType(true)).ToList());
        }

        /// <summary>
        /// The closed poly-curve as a Revit curve loop, in feet.
        /// </summary>
        public static DB.CurveLoop ToCurveLoop(this PolyCurve polyCurve)
        {
            return DB.CurveLoop.Create(polyCurve.Curves().Select(c => c.ToRevitType(true)).ToList());
        }

        /// <summary>
        /// Whether the loop is closed and planar.
        /// </summary>
        public static bool IsCurveLoopValid(this DB.CurveLoop curveLoop)
        {
            // A null loop counts as invalid rather than throwing.
            return curveLoop != null && !curveLoop.IsOpen() && curveLoop.HasPlane();
        }

        /// <summary>
        /// Whether Revit accepts the surface's outer boundary as an analytical panel's contour; sets the reason when not.
        /// </summary>
        public static bool IsValidForAnalyticalPanel(this Surface surface, ref SurfaceValidForAnalyticalPanelStatusEnum status)
        {
            // Ellipse arcs are rejected first, before any Revit loop is built from the perimeter.
            if (surface.PerimeterCurves().Any(c => c is EllipseArc))
            {
                status = SurfaceValidForAnalyticalPanelStatusEnum.NotValidForRevit;
                return false;
            }
            // Only the outer boundary is checked here; interior openings are not examined.
            if (!surface.ToCurveLoop().IsCurveLoopValid())
            {
                status = SurfaceValidForAnalyticalPanelStatusEnum.InvalidForAnalyticalPanel;
                return false;
            }
            // Every path assigns status, so a value passed in never survives a normal return.
            status = SurfaceValidForAnalyticalPanelStatusEnum.Valid;
            return true;
        }

        /// <summary>
        /// The solids of an element's geometry, those nested in a family instance's geometry included.
        /// </summary>
        public static IList<DB.Solid> GetRvtElementSolids(this DB.Element element, DB.Options options)
        {
            // A null geometry gives an empty list. Only one level of instances is unpacked: a
            // GeometryInstance inside instance geometry is dropped by OfType. Solids with no
            // volume are left out.
            return element.get_Geometry(options)?.SelectMany(g => g is DB.GeometryInstance instance ? instance.GetInstanceGeometry().ToList() : new List<DB.GeometryObject> { g })
                .OfType<DB.Solid>().Where(s => s.Volume > 0).ToList() ?? new List<DB.Solid>();
        }
    }

    /// <summary>
    /// Gives access to Dynamo views of Revit geometry.
    /// </summary>
    public static class RvtElementsSuppsDynRvtApplier
    {
        public static CurveLoopSuppsDynRvt SuppsDynRvt(this DB.CurveLoop curveLoop)
        {
            // Each call wraps the same loop object in a new view.
            return new CurveLoopSuppsDynRvt(curveLoop);
        }
    }

    /// <summary>
    /// A Revit curve loop seen from Dynamo.
    /// </summary>
    public class CurveLoopSuppsDynRvt
    {
        private readonly DB.CurveLoop curveLoop;

        internal CurveLoopSuppsDynRvt(DB.CurveLoop curveLoop)
        {
            this.curveLoop = curveLoop;
        }

        /// <summary>
        /// The planar surface the loop bounds; null when it bounds none.
        /// </summary>
        public Surface GetSurface(bool performHostUnitConversion)
        {
            try
            {
                // An ArgumentException from joining or patching gives null. Other exceptions
                // propagate.
                return Surface.ByPatch(PolyCurve.ByJoinedCurves(curveLoop.Select(c => c.ToProtoType(performHostUnitConversion))));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
