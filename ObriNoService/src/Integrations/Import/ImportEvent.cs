using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One event as listed by a booking source.
    /// </summary>
    public class ImportEvent
    {
        public string ExternalId { get; set; }

        public string ExternalRef { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The event's day; some sources also put the start time in it.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Start time of day, added to Date.Date for the event's start.
        /// </summary>
        public TimeSpan Time { get; set; }

        public string Circuit { get; set; }

        public string TemplateName { get; set; }

        public EventType EventType { get; set; }

        public ImportEventType ImportEventType { get; set; }
    }
}
