// Stand-in for Dynamo for Revit's RevitNodes library (Revit.GeometryConversion): conversions between
// Revit geometry in internal feet and Dynamo geometry in the document's display length unit.
using System.Linq;
using Autodesk.Revit.DB;
using RevitServices.Persistence;
using DS = Autodesk.DesignScript.Geometry;

namespace Revit.GeometryConversion
{
    /// <summary>
    /// Every conversion uses the document's length display unit, whatever spec type is passed to
    /// DynamoToHostFactor or HostToDynamoFactor. The public library reads the display unit of the
    /// spec type it is given.
    /// </summary>
    public static class UnitConverter
    {
        private static ForgeTypeId LengthUnit =>
            DocumentManager.Instance.CurrentDBDocument?.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId() ?? UnitTypeId.Feet;

        /// <summary>Feet per Dynamo length unit.</summary>
        public static double DynamoToHostFactor(ForgeTypeId specTypeId) => UnitUtils.ConvertToInternalUnits(1, ConvertRevitInternalUnitTypeIdToSupportedUnitTypeId(LengthUnit));

        /// <summary>Dynamo length units per foot.</summary>
        public static double HostToDynamoFactor(ForgeTypeId specTypeId) => 1 / DynamoToHostFactor(specTypeId);

        /// <summary>The unit Dynamo works in for a Revit display unit: the unit itself when Dynamo supports it, else feet.</summary>
        public static ForgeTypeId ConvertRevitInternalUnitTypeIdToSupportedUnitTypeId(ForgeTypeId unitTypeId) =>
            UnitUtils.IsUnit(unitTypeId) ? unitTypeId : UnitTypeId.Feet;

        internal static double ToHost(double value, bool convertUnits) => convertUnits ? value * DynamoToHostFactor(SpecTypeId.Length) : value;

        internal static double ToDynamo(double value, bool convertUnits) => convertUnits ? value * HostToDynamoFactor(SpecTypeId.Length) : value;
    }

    public static class GeometryPrimitiveConverter
    {
        public static XYZ ToRevitType(this DS.Point point, bool convertUnits = true) =>
            new XYZ(UnitConverter.ToHost(point.X, convertUnits), UnitConverter.ToHost(point.Y, convertUnits), UnitConverter.ToHost(point.Z, convertUnits));

        public static XYZ ToRevitType(this DS.Vector vector, bool convertUnits = false) =>
            new XYZ(UnitConverter.ToHost(vector.X, convertUnits), UnitConverter.ToHost(vector.Y, convertUnits), UnitConverter.ToHost(vector.Z, convertUnits));

        public static XYZ ToXyz(this DS.Point point, bool convertUnits = true) => point.ToRevitType(convertUnits);

        public static XYZ ToXyz(this DS.Vector vector, bool convertUnits = false) => vector.ToRevitType(convertUnits);

        public static BoundingBoxXYZ ToRevitType(this DS.BoundingBox boundingBox, bool convertUnits = true) =>
            new BoundingBoxXYZ { Min = boundingBox.MinPoint.ToRevitType(convertUnits), Max = boundingBox.MaxPoint.ToRevitType(convertUnits) };

        public static DS.Point ToPoint(this XYZ xyz, bool convertUnits = true) =>
            DS.Point.ByCoordinates(UnitConverter.ToDynamo(xyz.X, convertUnits), UnitConverter.ToDynamo(xyz.Y, convertUnits), UnitConverter.ToDynamo(xyz.Z, convertUnits));

        public static DS.Vector ToVector(this XYZ xyz, bool convertUnits = false) =>
            DS.Vector.ByCoordinates(UnitConverter.ToDynamo(xyz.X, convertUnits), UnitConverter.ToDynamo(xyz.Y, convertUnits), UnitConverter.ToDynamo(xyz.Z, convertUnits));

        /// <summary>A Dynamo plane as a Revit plane.</summary>
        public static Plane ToPlane(this DS.Plane plane, bool convertUnits = true) =>
            Plane.CreateByNormalAndOrigin(plane.Normal.ToRevitType(false), plane.Origin.ToRevitType(convertUnits));

        public static DS.BoundingBox ToProtoType(this BoundingBoxXYZ boundingBox, bool convertUnits = true) =>
            DS.BoundingBox.ByCorners(boundingBox.Min.ToPoint(convertUnits), boundingBox.Max.ToPoint(convertUnits));
    }
}

namespace Revit.GeometryConversion
{
    public static class RevitToProtoCurve
    {
        /// <summary>A Revit line, arc or ellipse arc as a Dynamo curve.</summary>
        public static DS.Curve ToProtoType(this Curve curve, bool performHostUnitConversion = true, Reference referenceOverride = null)
        {
            switch (curve)
            {
                case Line line:
                    return DS.Line.ByStartPointEndPoint(line.GetEndPoint(0).ToPoint(performHostUnitConversion), line.GetEndPoint(1).ToPoint(performHostUnitConversion));
                case Arc arc:
                    return DS.Arc.ByThreePoints(arc.GetEndPoint(0).ToPoint(performHostUnitConversion), arc.Evaluate(0.5, true).ToPoint(performHostUnitConversion), arc.GetEndPoint(1).ToPoint(performHostUnitConversion));
                case Ellipse ellipse:
                    var plane = DS.Plane.ByOriginXAxisYAxis(ellipse.Center.ToPoint(performHostUnitConversion), ellipse.XDirection.ToVector(), ellipse.YDirection.ToVector());
                    double start = ellipse.GetEndParameter(0), sweep = ellipse.GetEndParameter(1) - start;
                    return DS.EllipseArc.ByPlaneRadiiAngles(plane, UnitConverter.ToDynamo(ellipse.RadiusX, performHostUnitConversion),
                        UnitConverter.ToDynamo(ellipse.RadiusY, performHostUnitConversion), start * 180 / System.Math.PI, sweep * 180 / System.Math.PI);
                // Other curve kinds, such as NURBS and Hermite splines, throw here, while the
                // public library converts them.
                default:
                    throw new System.NotSupportedException("Only lines, arcs and ellipse arcs are converted.");
            }
        }
    }

    public static class ProtoToRevitCurve
    {
        /// <summary>A Dynamo line or arc as a Revit curve.</summary>
        public static Curve ToRevitType(this DS.Curve curve, bool performHostUnitConversion = true)
        {
            switch (curve)
            {
                case DS.Line line:
                    return Line.CreateBound(line.StartPoint.ToRevitType(performHostUnitConversion), line.EndPoint.ToRevitType(performHostUnitConversion));
                case DS.Arc arc:
                    return Arc.Create(arc.StartPoint.ToRevitType(performHostUnitConversion), arc.EndPoint.ToRevitType(performHostUnitConversion), arc.PointAtParameter(0.5).ToRevitType(performHostUnitConversion));
                // Circles, ellipses and NURBS curves throw here, while the public library converts
                // them.
                default:
                    throw new System.NotSupportedException("Only lines and arcs are converted.");
            }
        }
    }
}

namespace Revit.GeometryConversion
{
    /// <summary>
    /// Only planar faces are carried over here and curved faces are left out, while the public
    /// library converts solids with any faces.
    /// </summary>
    public static class RevitToProtoSolid
    {
        /// <summary>A Revit solid as a Dynamo solid with the same planar faces.</summary>
        public static DS.Solid ToProtoType(this Solid solid, bool performHostUnitConversion = true) =>
            DS.Solid.ByPolygonFaces(solid.Faces.OfType<PlanarFace>().Select(face =>
                face.Polygons.Select(loop => loop.Select(p => p.ToPoint(performHostUnitConversion)))));
    }
}
