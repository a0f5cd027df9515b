/*
 * Notification payload holding a constant Key and a single event id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class EventDeleted
    {
        public const string Key = "N_DELEVT";

        public int EventId { get; set; }
    }
}
