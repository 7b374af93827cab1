using Revit.GeometryConversion;
using DB = Autodesk.Revit.DB;

namespace DynamoRevitExtensionsBTsut
{
    /// <summary>
    /// Helpers on Revit elements.
    /// </summary>
    public static class ElementExtensions
    {
        /// <summary>
        /// Whether the element is a level marked as structural.
        /// </summary>
        public static bool IsStructural(this DB.Element element)
        {
            var parameter = (element as DB.Level)?.get_Parameter(DB.BuiltInParameter.LEVEL_IS_STRUCTURAL);
            return parameter != null && parameter.AsInteger() == 1;
        }
    }
}

namespace DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt
{
    public static partial class Extensions
    {
        /// <summary>
        /// The element's location in Dynamo units: its location curve, or its location point; null when it has neither.
        /// </summary>
        public static Autodesk.DesignScript.Geometry.Geometry GetLocation(this Revit.Elements.Element element)
        {
            switch (element?.InternalElement?.Location)
            {
                case DB.LocationCurve locationCurve:
                    return locationCurve.Curve.ToProtoType();
                case DB.LocationPoint locationPoint:
                    return locationPoint.Point.ToPoint(true);
                default:
                    return null;
            }
        }
    }
}
