/*
 * Notification payload with a constant Key, an event id and date, and that event's session ids.
 */
using System;

namespace ObriNoService.Contracts.Notification
{
    public class EventAdded
    {
        public const string Key = "N_ADDEVT";

        public int EventId { get; set; }
        public DateTime EventDate { get; set; }
        public int[] SessionIds { get; set; }
    }
}
