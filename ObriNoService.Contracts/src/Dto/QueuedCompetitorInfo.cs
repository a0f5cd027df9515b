namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Competitor waiting in the queue for a run.
    /// </summary>
    public class QueuedCompetitorInfo
    {
        public int EventId { get; set; }
        public int EventCompetitorId { get; set; }
        public string CompetitorName { get; set; }
        public string RunDuration { get; set; }
    }
}
