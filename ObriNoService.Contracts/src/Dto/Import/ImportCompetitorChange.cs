using ObriNoService.Contracts.Command.Import;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// One difference between a booking and the event, offered to the user to accept.
    /// </summary>
    public class ImportCompetitorChange
    {
        public ImportChangeType Type { get; set; }
        public string ExternalId { get; set; }
        public int CompetitorId { get; set; }
        public int EventCompetitorId { get; set; }
        public int RaceClassId { get; set; }
        public string RaceClassName { get; set; }
        public string OriginalName { get; set; }
        public string OriginalNumber { get; set; }
        public string OriginalValue { get; set; }
        public string NewValue { get; set; }
        /// <summary>
        /// Booking hash stored on the competitor once the change is applied.
        /// </summary>
        public int NewBookingHash { get; set; }
        /// <summary>
        /// Spelled as it stands; the name is part of the JSON.
        /// </summary>
        public bool Acccepted { get; set; }
    }
}
