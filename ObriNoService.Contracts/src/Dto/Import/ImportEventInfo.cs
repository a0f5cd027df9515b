using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Event found in the booking system, or created by hand, with what was made of it here.
    /// </summary>
    public class ImportEventInfo
    {
        public string ExternalId { get; set; }
        public string ExternalRef { get; set; }
        /// <summary>
        /// Unique in the list: the external id with the event id.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public DateTime DateTime { get; set; }
        public string Circuit { get; set; }
        public ImportEventType BookedEventType { get; set; }
        public string TemplateName { get; set; }
        public EventType ImportEventType { get; set; }
        public EventType? CreatedEventType { get; set; }
        public bool HasBeenImported { get; set; }
        public int EventId { get; set; }
        public DateTime EventCreationDateTime { get; set; }
        public int CompetitorCount { get; set; }
        public DateTime? LastImportDateTime { get; set; }
        public DateTime? ActualStartTime { get; set; }
        public EventStatus Status { get; set; }
        public bool UseTxMap { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        public bool PublishResults { get; set; }
        public string ResultsEventCode { get; set; }
        public bool ShowInWebsiteEventList { get; set; }
        public bool IsOwnerDriver { get; set; }
    }
}
