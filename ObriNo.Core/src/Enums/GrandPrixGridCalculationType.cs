namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How the grid of a grand prix final is worked out.
    /// </summary>
    public enum GrandPrixGridCalculationType
    {
        /// <summary>
        /// From the result of the previous round.
        /// </summary>
        PreviousRound = 0,

        /// <summary>
        /// From the points of all heats, sprints and final parts.
        /// </summary>
        TotalPoints = 1
    }
}
