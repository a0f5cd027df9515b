/*
 * Notification payload with a constant Key, an event id and the new EventInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class EventUpdated
    {
        public const string Key = "N_UPDEVT";

        public int EventId { get; set; }
        public EventInfo NewEventInfo { get; set; }
    }
}
