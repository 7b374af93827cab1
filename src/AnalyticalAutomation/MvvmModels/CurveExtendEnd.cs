namespace AnalyticalAutomation.MvvmModels
{
    /// <summary>
    /// The end of a curve that is trimmed or extended.
    /// </summary>
    public enum CurveExtendEnd
    {
        Start = 0,
        End = 1,
    }
}
