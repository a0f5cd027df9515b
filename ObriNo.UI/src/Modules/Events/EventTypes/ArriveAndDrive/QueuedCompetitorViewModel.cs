namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    /// <summary>
    /// A competitor waiting in the queue for a run.
    /// </summary>
    public class QueuedCompetitorViewModel
    {
        public int EventId { get; set; }

        public int EventCompetitorId { get; set; }

        public string CompetitorName { get; set; }

        public string RunDuration { get; set; }
    }
}
