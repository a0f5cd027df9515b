/*
 * Message of competitor-related ids for an event plus a transponder number, tagged by a constant
 * Key string; SessionId, RaceCompetitorId and KartId are nullable and may be absent.
 */
namespace ObriNoService.Contracts.Notification
{
    public class CompetitorAdded
    {
        public const string Key = "N_ADDCOMP";

        public int EventId { get; set; }
        public int? SessionId { get; set; }
        public int? RaceCompetitorId { get; set; }
        public int CompetitorId { get; set; }
        public int EventCompetitorId { get; set; }
        public int TransponderNumber { get; set; }
        public int? KartId { get; set; }
    }
}
