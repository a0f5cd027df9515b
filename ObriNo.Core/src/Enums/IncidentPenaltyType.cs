namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Penalty decided for an incident by the officials.
    /// </summary>
    public enum IncidentPenaltyType
    {
        NoPenalty = 0,
        PositionPenalty = 1,
        PointsPenalty = 2,
        LapPenalty = 3,
        GridPenalty = 4,
        DeleteBestLap = 5,
        PositionInClass = 6,
        ExcludeFromEvent = 7,
        Disqualify = 8,
        Seconds = 9,
        DisqualifyFromEvent = 10,
        /// <summary>
        /// A notice that carries no penalty.
        /// </summary>
        OfficialNotice = 11
    }
}
