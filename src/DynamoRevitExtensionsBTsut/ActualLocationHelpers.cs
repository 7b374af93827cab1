/*
 * Declares the codes that report the outcome of computing an element's actual location, where 0
 * means success.
 */
namespace DynamoRevitExtensionsBTsut.DynHelpers
{
    /// <summary>
    /// Results of computing an element's actual location.
    /// </summary>
    public static class ActualLocationHelpers
    {
        public enum LocationError
        {
            None = 0,
            /// <summary>
            /// NoError is a second name for None, so both equal 0. NotSupported gets 1, and each
            /// later member is one more than the one above it, so reordering members changes their
            /// numeric values.
            /// </summary>
            NoError = None,
            NotSupported,
            ElementNotSupported,
            ElementNotExistInModel,
            LocationParameterNotAssigned,
            SetUpCurveNotDefined,
            AxisNoVertical,
            AxisNotOnHorizontalFace,
            AxisNotOnVerticalFace,
            AxisNotParallelHorizontalFace,
            AxisOnHostCorner,
            BarOutOfHost,
            BarBottomFaceIntersect,
            BarOutOfHostIn2D,
            FilterException,
            FilterNotHorizontal,
            FilterNotVertical,
            FilterOutOfOutlineIn2DNoIntersect,
            FilterOutOfOutlineIn2DIntersect,
            NoIntersectionOnTop,
            NoIntersectionOnBottom,
            VerticalSnapCurveNotPossible,
        }
    }
}
