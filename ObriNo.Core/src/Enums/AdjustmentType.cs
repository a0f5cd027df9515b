namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Why a result line differs from the timing: changed by hand, a lap count adjusted, a lap
    /// corrected, or penalties only.
    /// </summary>
    public enum AdjustmentType
    {
        None = 0,
        Manual,
        LapAdjust,
        CorrectLap,
        PenaltyOnly,
        WithPenalties
    }
}
