/*
 * Data carrier for one row of an event list, pairing the event's name, type and date range with
 * its start time and its started and complete flags.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Short event entry for event lists.
    /// </summary>
    public class EventListInfo
    {
        public int EventId { get; set; }
        public string Name { get; set; }
        public DateTime EventDate { get; set; }
        public DateTime EventEndDate { get; set; }
        public EventType EventType { get; set; }
        /// <summary>
        /// Nullable, unlike the two event dates above.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public bool IsStarted { get; set; }
        public bool IsComplete { get; set; }
    }
}
