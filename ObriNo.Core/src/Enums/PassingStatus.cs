namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How a passing counts. CompetitorLap statuses are LapStatus values with the same numbers (see
    /// EnumExtensions.ToLapStatus), so the two enums keep their numbers in step.
    /// </summary>
    public enum PassingStatus
    {
        /// <summary>
        /// Made before the start, during formation or after a false start.
        /// </summary>
        NoRecordNotStarted = 0,

        /// <summary>
        /// Made after the session ended.
        /// </summary>
        NoRecordFinished = 1,

        /// <summary>
        /// The passing counts. Kart usage counts passings with this value (2).
        /// </summary>
        Valid = 2,

        /// <summary>
        /// Made under a red flag and not recorded.
        /// </summary>
        NoRecordRed = 3,

        /// <summary>
        /// Made by an ignored transponder that is mapped to a kart.
        /// </summary>
        NoRecordRace = 4,

        /// <summary>
        /// Made by an ignored transponder with no kart.
        /// </summary>
        NoRecordIgnored = 5,

        /// <summary>
        /// Ignored automatically; it can be reinstated.
        /// </summary>
        Ignored = 6,

        /// <summary>
        /// A photocell passing before the race start.
        /// </summary>
        TooEarly = 7,

        /// <summary>
        /// All passings of the competitor are ignored.
        /// </summary>
        IgnoreCompetitor = 8,

        /// <summary>
        /// Ignored for good.
        /// </summary>
        IgnorePermanently = 9,

        /// <summary>
        /// A slow down passing after the competitor took the chequered flag.
        /// </summary>
        InSlow = 10,

        /// <summary>
        /// Made on the last lap, before the competitor crossed the finish line.
        /// </summary>
        AwaitingCrossedFinishLine = 11
    }
}
