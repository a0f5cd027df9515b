namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// The ids of the penalty types the timing service lists; None is id 0. Exclusion is 6 and
    /// disqualification 9, the ids the service's exclude-from-meeting takes.
    /// </summary>
    public enum PenaltyType
    {
        None = 0,
        Position = 1,
        Points = 2,
        Laps = 3,
        Grid = 4,
        Best_Laps_Deleted = 5,
        EX = 6,
        Pos_In_Class = 7,
        Seconds = 8,
        Disqualify = 9
    }
}
