using Autodesk.DesignScript.Runtime;
using Revit.Elements;
using System.Collections.Generic;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    /// <summary>
    /// Rule applied while adjusting the analytical model.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class AdjustmentRule
    {
        public AdjustmentRuleType Type;
        public Level Level;
        public Grid Grid;
        public double Tolerance;
        public bool OnlyStructuralLevels;
        /// <summary>
        /// Not initialised, so it is null until a caller assigns a set.
        /// </summary>
        public AdjustmentPrioritySet PrioritySet;
    }

    /// <summary>
    /// Group of adjustment rules.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class AdjustmentRuleSet
    {
        /// <summary>
        /// Starts empty so callers can add rules without a null check.
        /// </summary>
        public List<AdjustmentRule> AdjustmentRules = new List<AdjustmentRule>();
    }
}
