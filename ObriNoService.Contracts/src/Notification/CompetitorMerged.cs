/*
 * Notification payload with a constant Key naming, within one championship, the retained and the
 * removed competitor ids.
 */
namespace ObriNoService.Contracts.Notification
{
    public class CompetitorMerged
    {
        public const string Key = "N_COMPMRGD";
        public int ChampionshipId { get; set; }
        public int RetainedCompetitorId { get; set; }
        public int RemovedCompetitorId { get; set; }
    }
}
