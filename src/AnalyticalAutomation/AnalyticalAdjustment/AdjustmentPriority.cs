/*
 * Data records for adjustment priorities: each AdjustmentPriority carries a type plus the element
 * list, bounding box or structural role that the Priorities factory methods fill in, and
 * AdjustmentPrioritySet groups several of them.
 */
using AnalyticalAutomation.Utilities;
using Autodesk.DesignScript.Runtime;
using Autodesk.Revit.DB.Structure;
using Revit.Elements;
using System.Collections.Generic;

namespace AnalyticalAutomation.AnalyticalAdjustment
{
    /// <summary>
    /// Priority used to decide which elements are modified first while adjusting.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class AdjustmentPriority
    {
        public AdjustmentPriorityType Type;
        public AnalyticalElementType ElementType;
        public Autodesk.DesignScript.Geometry.BoundingBox BoundingBox;
        public bool InclusiveBoundingBox;
        public List<Element> Elements = new List<Element>();
        public object StructuralRole = AnalyticalStructuralRole.StructuralRoleUnset;

        public AdjustmentPriority()
        {
            ElementType = AnalyticalElementType.Any;
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one leaves ElementType at the enum's default
        /// value rather than setting it to Any.
        /// </summary>
        public AdjustmentPriority(object structuralRole)
        {
            StructuralRole = structuralRole;
        }
    }

    /// <summary>
    /// Group of adjustment priorities.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class AdjustmentPrioritySet
    {
        public List<AdjustmentPriority> AdjustmentPriorities = new List<AdjustmentPriority>();
    }
}
