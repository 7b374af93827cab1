/*
 * Computes the geometry that the analytical counterparts of Dynamo-wrapped Revit beams, columns,
 * walls and floors follow. Extension methods on the Dynamo wrappers build a class around the
 * underlying Revit element. Each subclass of ActualLocationSuppsDynRvt implements
 * ComputeActualLocation, and the shared GetActualLocation turns a null result or an exception into
 * a LocationError. Curves are converted with ToProtoType(true) from Revit's internal feet into
 * Dynamo's units. Walls and floors become Dynamo surfaces, patched or trimmed from loops of Revit
 * curves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.DesignScript.Geometry;
using DynamoRevitExtensionsBTsut.DynHelpers;
using Revit.GeometryConversion;
using DB = Autodesk.Revit.DB;
using Elements = Revit.Elements;

namespace DynamoRevitExtensionsBTsut.DynElementsSuppsDynRvt
{
    /// <summary>
    /// Gives access to the actual location of the structural elements that Dynamo wraps.
    /// </summary>
    public static class DynElementsSuppsDynRvtApplier
    {
        public static ElementSuppsDynRvt SuppsDynRvt(this Elements.Element element) => new ElementSuppsDynRvt(element.InternalElement);

        /// <summary>
        /// The beam and column views both take the StructuralFraming wrapper and cast to the same
        /// family instance; they differ only in which location rule is applied.
        /// </summary>
        public static BeamSuppsDynRvt SuppsDynRvtBeam(this Elements.StructuralFraming beam) => new BeamSuppsDynRvt((DB.FamilyInstance)beam.InternalElement);

        public static ColumnSuppsDynRvt SuppsDynRvtColumn(this Elements.StructuralFraming column) => new ColumnSuppsDynRvt((DB.FamilyInstance)column.InternalElement);

        public static FloorSuppsDynRvt SuppsDynRvt(this Elements.Floor floor) => new FloorSuppsDynRvt((DB.Floor)floor.InternalElement);

        public static WallSuppsDynRvt SuppsDynRvt(this Elements.Wall wall) => new WallSuppsDynRvt((DB.Wall)wall.InternalElement);
    }

    /// <summary>
    /// Any Revit element.
    /// </summary>
    public class ElementSuppsDynRvt
    {
        private readonly DB.Element element;

        internal ElementSuppsDynRvt(DB.Element element) { this.element = element; }

        /// <summary>
        /// True for an instance of a family modelled in place in the project.
        /// </summary>
        public bool IsInPlaceModel() => element is DB.FamilyInstance instance && instance.Symbol?.Family?.IsInPlace == true;
    }

    /// <summary>
    /// An element whose actual location (the axis or mid-surface that its analytical counterpart follows) is computed.
    /// </summary>
    public abstract class ActualLocationSuppsDynRvt
    {
        /// <summary>
        /// The actual location in Dynamo's units; null with the error when it cannot be computed.
        /// </summary>
        public Autodesk.DesignScript.Geometry.Geometry GetActualLocation(out ActualLocationHelpers.LocationError error, out string exceptionMessage)
        {
            error = ActualLocationHelpers.LocationError.None;
            exceptionMessage = string.Empty;
            try
            {
                // A null result that the subclass left without an error becomes
                // SetUpCurveNotDefined, so every null return carries an error other than None.
                var location = ComputeActualLocation(out error);
                if (location == null && error == ActualLocationHelpers.LocationError.None)
                {
                    error = ActualLocationHelpers.LocationError.SetUpCurveNotDefined;
                }
                return location;
            }
            catch (Exception e)
            {
                // Any exception from the Revit or Dynamo calls is reported as FilterException with
                // its message instead of reaching the caller.
                error = ActualLocationHelpers.LocationError.FilterException;
                exceptionMessage = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Computes the whole geometry on each call only to test it for null.
        /// </summary>
        public bool HasActualLocation() => GetActualLocation(out _, out _) != null;

        protected abstract Autodesk.DesignScript.Geometry.Geometry ComputeActualLocation(out ActualLocationHelpers.LocationError error);

        /// <summary>
        /// A missing parameter reads as 0.
        /// </summary>
        protected static double Parameter(DB.Element element, DB.BuiltInParameter parameter) => element.get_Parameter(parameter)?.AsDouble() ?? 0;

        /// <summary>
        /// A missing parameter or an id that is not a level gives elevation 0; otherwise the
        /// level's ProjectElevation is used.
        /// </summary>
        protected static double LevelElevation(DB.Element element, DB.BuiltInParameter parameter) =>
            (element.Document.GetElement(element.get_Parameter(parameter)?.AsElementId() ?? DB.ElementId.InvalidElementId) as DB.Level)?.ProjectElevation ?? 0;

        /// <summary>
        /// The loop of Revit curves as a closed Dynamo poly-curve.
        /// </summary>
        protected static PolyCurve ToPolyCurve(IEnumerable<DB.Curve> curves)
        {
            // The converted segments are disposed once joined, and the caller owns the returned
            // poly-curve.
            var converted = curves.Select(c => c.ToProtoType(true)).ToList();
            var polyCurve = PolyCurve.ByJoinedCurves(converted);
            converted.ForEach(c => c.Dispose());
            return polyCurve;
        }
    }

    /// <summary>
    /// A beam: its location curve.
    /// </summary>
    public class BeamSuppsDynRvt : ActualLocationSuppsDynRvt
    {
        private readonly DB.FamilyInstance beam;

        internal BeamSuppsDynRvt(DB.FamilyInstance beam) { this.beam = beam; }

        protected override Autodesk.DesignScript.Geometry.Geometry ComputeActualLocation(out ActualLocationHelpers.LocationError error)
        {
            error = ActualLocationHelpers.LocationError.None;
            if (!(beam.Location is DB.LocationCurve locationCurve))
            {
                error = ActualLocationHelpers.LocationError.LocationParameterNotAssigned;
                return null;
            }
            // The location curve is returned as drawn, without applying any offset or
            // justification parameters.
            return locationCurve.Curve.ToProtoType(true);
        }
    }

    /// <summary>
    /// A column: its axis from its base (level and offset) to its top (level and offset), or its slanted curve.
    /// </summary>
    public class ColumnSuppsDynRvt : ActualLocationSuppsDynRvt
    {
        private readonly DB.FamilyInstance column;

        internal ColumnSuppsDynRvt(DB.FamilyInstance column) { this.column = column; }

        protected override Autodesk.DesignScript.Geometry.Geometry ComputeActualLocation(out ActualLocationHelpers.LocationError error)
        {
            error = ActualLocationHelpers.LocationError.None;
            switch (column.Location)
            {
                // A slanted column carries a curve, which is used directly.
                case DB.LocationCurve locationCurve:
                    return locationCurve.Curve.ToProtoType(true);
                case DB.LocationPoint locationPoint:
                    // For example, a column based on a level at 0 with no offset and topped at a 3
                    // m level gives bottom 0 and top Ft(3) in internal feet.
                    double bottom = LevelElevation(column, DB.BuiltInParameter.FAMILY_BASE_LEVEL_PARAM) + Parameter(column, DB.BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                    double top = LevelElevation(column, DB.BuiltInParameter.FAMILY_TOP_LEVEL_PARAM) + Parameter(column, DB.BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                    // A zero or inverted height is reported as AxisNoVertical rather than as a
                    // failed line.
                    if (top <= bottom)
                    {
                        error = ActualLocationHelpers.LocationError.AxisNoVertical;
                        return null;
                    }
                    var point = locationPoint.Point;
                    // Keeps the point's x and y and replaces its z with the computed base and top.
                    return DB.Line.CreateBound(new DB.XYZ(point.X, point.Y, bottom), new DB.XYZ(point.X, point.Y, top)).ToProtoType(true);
                default:
                    error = ActualLocationHelpers.LocationError.LocationParameterNotAssigned;
                    return null;
            }
        }
    }

    /// <summary>
    /// A wall: the mid-surface of its outline (the location line between its base and top, or its profile), without its openings.
    /// </summary>
    public class WallSuppsDynRvt : ActualLocationSuppsDynRvt
    {
        private readonly DB.Wall wall;

        internal WallSuppsDynRvt(DB.Wall wall) { this.wall = wall; }

        protected override Autodesk.DesignScript.Geometry.Geometry ComputeActualLocation(out ActualLocationHelpers.LocationError error)
        {
            error = ActualLocationHelpers.LocationError.None;
            // Orientation points to the wall's exterior side; the horizontal copy drops any z
            // component before the shift.
            var orientation = wall.Orientation;
            var horizontal = new DB.XYZ(orientation.X, orientation.Y, 0).Normalize();
            // The exterior face's outer boundary, moved back by half the thickness onto the wall's mid-surface.
            var face = wall.get_Geometry(new DB.Options()).OfType<DB.Solid>().SelectMany(s => s.Faces.OfType<DB.PlanarFace>())
                .Where(f => f.FaceNormal.DotProduct(orientation) > 1 - 1e-6).OrderByDescending(f => f.Area).FirstOrDefault();
            // No planar face faces the orientation within 1e-6, for example on a curved wall, so
            // no mid-surface can be taken.
            if (face == null)
            {
                error = ActualLocationHelpers.LocationError.AxisNotOnVerticalFace;
                return null;
            }
            // For a 200 mm wall, the exterior face moves 100 mm against the orientation onto the
            // mid-plane.
            var shift = DB.Transform.CreateTranslation(horizontal * (-wall.Width / 2));
            // The longest edge loop is taken as the outer boundary; inner loops (the wall's
            // openings) are dropped, so the surface has no holes.
            var outer = face.GetEdgesAsCurveLoops().OrderByDescending(l => l.GetExactLength()).First();
            var boundary = ToPolyCurve(outer.Select(c => c.CreateTransformed(shift)));
            // Patch fills the closed loop; the boundary is disposed because only the surface is
            // returned.
            var midSurface = boundary.Patch();
            boundary.Dispose();
            return midSurface;
        }
    }

    /// <summary>
    /// A floor: its top surface with its openings as holes.
    /// </summary>
    public class FloorSuppsDynRvt : ActualLocationSuppsDynRvt
    {
        private readonly DB.Floor floor;

        internal FloorSuppsDynRvt(DB.Floor floor) { this.floor = floor; }

        protected override Autodesk.DesignScript.Geometry.Geometry ComputeActualLocation(out ActualLocationHelpers.LocationError error)
        {
            error = ActualLocationHelpers.LocationError.None;
            // A floor without a sketch has no profile to build from.
            if (!(floor.Document.GetElement(floor.SketchId) is DB.Sketch sketch))
            {
                error = ActualLocationHelpers.LocationError.SetUpCurveNotDefined;
                return null;
            }
            // Collects the sketch's profile loops first, then each opening's boundary, and moves
            // every loop onto the top face. The Model's floor gives two loops: the 6 x 5 m outline
            // and the 1 x 1 m hole.
            var loops = sketch.Profile.Cast<DB.CurveArray>().Select(array => array.Cast<DB.Curve>())
                .Concat(floor.FindInserts(true, false, false, false).Select(id => floor.Document.GetElement(id)).OfType<DB.Opening>().Select(opening => opening.BoundaryCurves.Cast<DB.Curve>()))
                .Select(curves => ToPolyCurve(curves.Select(OnTop)))
                .ToList();
            // Treats loops[0] as the outer boundary. The patch is trimmed by all the loops, so the
            // later loops become holes. An empty profile makes loops[0] throw, which
            // GetActualLocation reports as FilterException.
            var patch = Surface.ByPatch(loops[0]);
            var top = patch.TrimWithEdgeLoops(loops);
            // Only the trimmed surface is returned; the intermediate patch and the loops are
            // disposed.
            patch.Dispose();
            loops.ForEach(loop => loop.Dispose());
            return top;
        }

        /// <summary>
        /// The curve moved straight up or down onto the floor's top face.
        /// </summary>
        private DB.Curve OnTop(DB.Curve curve)
        {
            // GetVerticalProjectionPoint drops each point straight onto the floor's top face.
            DB.XYZ Top(DB.XYZ point) => floor.GetVerticalProjectionPoint(point, DB.FloorFace.Top);
            // An arc is rebuilt through its projected ends and its projected midpoint at
            // normalized parameter 0.5. Any other curve becomes the straight line between its
            // projected ends.
            return curve is DB.Arc arc
                ? DB.Arc.Create(Top(arc.GetEndPoint(0)), Top(arc.GetEndPoint(1)), Top(arc.Evaluate(0.5, true)))
                : DB.Line.CreateBound(Top(curve.GetEndPoint(0)), Top(curve.GetEndPoint(1)));
        }
    }
}
