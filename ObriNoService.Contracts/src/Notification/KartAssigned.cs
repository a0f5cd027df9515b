/*
 * Notification payload with a constant Key. It links a session, an event competitor and a race
 * competitor to an array of kart summaries, plus a persistence flag.
 */
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class KartAssigned
    {
        public const string Key = "N_ASGNKART";

        public int SessionId { get; set; }
        public int EventCompetitorId { get; set; }
        public int RaceCompetitorId { get; set; }
        public KartSummaryInfo[] AssignedKarts { get; set; }
        public bool PersistentAssignment { get; set; }
    }
}
