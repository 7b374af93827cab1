/*
 * Defines internal Wall, Floor and None choices, kept out of the Dynamo library.
 */
namespace AnalyticalAutomation
{
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    internal enum AnalyticalPanelMatchingTypeEnum
    {
        Wall,
        Floor,
        None
    }
}
