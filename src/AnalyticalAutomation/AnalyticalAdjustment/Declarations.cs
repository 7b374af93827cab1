namespace AnalyticalAutomation.AnalyticalAdjustment
{
 
    /// <summary>
    /// This enum specifies the analytical element type
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public enum AnalyticalElementType
    {
        /// <summary>
        /// Any is 0, so an unset AnalyticalElementType reads as Any.
        /// </summary>
        Any = 0,
        Linear,
        Planar
    };

 
    /// <summary>
    /// This enum specifies the adjustment priority state
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public enum AdjustmentPriorityType
    {
        /// <summary>
        /// Values after None count up implicitly from 1. Inserting a member renumbers every later
        /// one, so append new members if values are stored.
        /// </summary>
        None = 0,
        BringElementsToFront,
        BringCategoryToFront,
        BringBoundingBoxToFront,
        SendElementsToBack,
        SendCategoryToBack,
        SendBoundingBoxToBack
    };

    /// <summary>
    /// This enum specifies the adjustment rule type
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public enum AdjustmentRuleType
    {
        /// <summary>
        /// None is 0 and the rest count up implicitly. Add new members at the end to keep existing
        /// numeric values.
        /// </summary>
        None = 0,
        SnapToLevel,
        SnapToClosestLevel,
        SnapToGrid,
        SnapToClosestGrid,
        ElementToElement,
        EnableMiddleConnectionsToCurves,
        EnableMiddleConnectionsToSurfaces,
        EnableHorizontalityPreservation,
        EnableVerticalityPreservation,
        DisableMiddleConnectionsToCurves,
        DisableMiddleConnectionsToSurfaces,
        DisableHorizontalityPreservation,
        DisableVerticalityPreservation
    };
}
