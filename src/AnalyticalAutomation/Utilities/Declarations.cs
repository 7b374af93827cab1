/*
 * Holds the internal InflateType choices, numbered explicitly from zero to six.
 */
namespace AnalyticalAutomation.Utilities
{

    #region - Classses & Structures

    internal enum InflateType
    {
        /// <summary>
        /// Zero, so a default-initialized InflateType reads as None.
        /// </summary>
        None = 0,
        LeftRight = 1,
        TopOnly = 2,
        AllSides = 3,
        AllAround = 4,
        AllAroundTop = 5,
        BottomOnly = 6
    };

    #endregion
}
