/*
 * Converts lengths into the length display unit of the active Revit document, and reports that
 * unit. Both methods read the length format options of the current document, so a document must be
 * open.
 */
using Autodesk.Revit.DB;
using Dynamo.Graph.Nodes;
using Revit.GeometryConversion;
using RevitServices.Persistence;

namespace AnalyticalAutomation.Utilities
{
    /// <summary>
    /// The UnitsUtilities class for Units operations
    /// </summary>
    public static class UnitsUtilities
    {
        [NodeCategory("Create")]
        public static string GetCurrentProjectLengthUnit()
        {
            Document doc = DocumentManager.Instance.CurrentDBDocument;
            Units docUnits = doc.GetUnits();
            ForgeTypeId lengthSpecTypeId = SpecTypeId.Length;

            ForgeTypeId projectLengthUnit = docUnits.GetFormatOptions(lengthSpecTypeId).GetUnitTypeId();
            // The document's unit id is mapped by UnitConverter, and the mapped id's TypeId string
            // is returned.
            return UnitConverter.ConvertRevitInternalUnitTypeIdToSupportedUnitTypeId(projectLengthUnit).TypeId;
        }

        [NodeCategory("Create")]
        public static double ConvertToCurrentProjectLengthUnit(double value, string unitTypeId = "autodesk.unit.unit:meters-1.0.0")
        {
            Document doc = DocumentManager.Instance.CurrentDBDocument;
            Units docUnits = doc.GetUnits();
            ForgeTypeId lengthSpecTypeId = SpecTypeId.Length;

            ForgeTypeId projectLengthUnit = docUnits.GetFormatOptions(lengthSpecTypeId).GetUnitTypeId();
            // unitTypeId must be a full unit type id string, like the meters default.
            ForgeTypeId sourceUnit = new ForgeTypeId(unitTypeId);

            // For example, 2.5 meters in a project set to millimeters gives 2500.
            double convertedValue = UnitUtils.Convert(value, sourceUnit, projectLengthUnit);

            return convertedValue;
        }
    }
}
