/*
 * Notification payload with a constant Key and a single event id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class EventCompetitorQueueChanged
    {
        public const string Key = "N_CMPQCHG";

        public int EventId { get; set; }
    }
}
