/*
 * Notification payload with a constant Key. It carries the updated competitor with its original
 * event-competitor id and number, plus qualification text and breakdown strings.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class CompetitorUpdated
    {
        public const string Key = "N_UPDCOMP";

        public int EventId { get; set; }
        public int OriginalEventCompetitorId { get; set; }
        public string OriginalNumber { get; set; }
        public EventCompetitorInfo Competitor { get; set; }
        public string Qualification { get; set; }
        public string[] QualificationBreakdown { get; set; }
    }
}
