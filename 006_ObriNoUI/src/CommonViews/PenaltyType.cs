namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// The ids of the penalty types the timing service lists; None is id 0.
    /// </summary>
    public enum PenaltyType
    {
        None = 0,
        Position = 1,
        Points = 2,
        Laps = 3,
        Grid = 4,
        Best_Laps_Deleted = 5,
        Pos_In_Class = 6,
        EX = 7,
        Disqualify = 8,
        Seconds = 9
    }
}
