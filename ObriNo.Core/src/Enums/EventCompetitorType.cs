namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Whether the competitors of an event are individual drivers or teams of drivers.
    /// </summary>
    public enum EventCompetitorType
    {
        Individual = 0,
        /// <summary>
        /// Each competitor is a team with several drivers.
        /// </summary>
        Team = 1
    }
}
