using Autodesk.Revit.DB;
using RevitServices.Persistence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyticalAutomation.Tests
{
    /// <summary>Sets up a new stand-in Revit document as the graph's current document, as Dynamo for Revit does.</summary>
    internal static class TestDocument
    {
        public static Document Create(ForgeTypeId lengthUnit)
        {
            var doc = new Document();
            var units = new Units();
            units.SetFormatOptions(SpecTypeId.Length, new FormatOptions(lengthUnit));
            doc.SetUnits(units);
            // This is shared static state, so tests run one at a time and each sees its own
            // document.
            DocumentManager.Instance.CurrentDBDocument = doc;
            // This is cleared so that a value set by an earlier test does not carry into this one.
            DynamoCoreExtensionsBTsut.Converter.LengthUnitTypeId = null;
            return doc;
        }
    }
}
