namespace DynamoRevitExtensionsBTsut.RvtElementsSuppsDynRvt
{
    /// <summary>
    /// Helpers on Revit elements and geometry used by Dynamo nodes.
    /// </summary>
    public static partial class Extensions
    {
        /// <summary>
        /// Why a surface can or cannot be the outline of an analytical panel.
        /// </summary>
        public enum SurfaceValidForAnalyticalPanelStatusEnum
        {
            Valid = 0,
            ParentClassNonTransferableToSurface,
            NotValidForRevit,
            ContainsInvalidInteriorOpenings,
            InvalidForAnalyticalPanel,
        }
    }
}
