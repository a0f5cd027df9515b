namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A status set on a race competitor by hand; None means it follows from the timing.
    /// </summary>
    public enum RaceCompetitorStatus
    {
        None,
        Allocated,
        Racing
    }
}
