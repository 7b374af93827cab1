/*
 * Adds a nested internal enum, FilterForSelectionOption, with the two values RecreateAll and
 * CreateOnlyNew to the partial static AnalyticalAdjustment class, so it is reachable only inside
 * this assembly.
 */
using AnalyticalAutomation.AnalyticalAdjustment;
using AnalyticalAutomation.InPlanAlignment;
using AnalyticalAutomation.Utilities;
using Autodesk.DesignScript.Geometry;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt;
using RevitExtensionsBTsut;
using RVT = Autodesk.Revit.DB;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    public static partial class AnalyticalAdjustment 
    {
        internal enum FilterForSelectionOption
        {
            RecreateAll,
            CreateOnlyNew,
        }
    }
}
