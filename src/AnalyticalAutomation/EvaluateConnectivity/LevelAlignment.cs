/*
 * Carries an element id with two flags, one for a non-zero offset and one for a hidden level, all
 * set together by the constructor.
 */
using Autodesk.Revit.DB;

namespace AnalyticalAutomation.EvaluateConnectivity
{
    internal class LevelAlignment
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public bool IsNonZeroOffset { get; set; }

        public bool IsLevelHidden { get; set; }

        public LevelAlignment(ElementId id, bool isNonZeroOffset, bool isLevelHidden)
        {
            Id = id;
            IsNonZeroOffset = isNonZeroOffset;
            IsLevelHidden = isLevelHidden;
        }
    }
}
