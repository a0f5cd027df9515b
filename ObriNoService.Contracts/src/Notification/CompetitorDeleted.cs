/*
 * Notification payload with a constant Key, a competitor id and a championship id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class CompetitorDeleted
    {
        public const string Key = "N_DLTCOMP";

        public int CompetitorId { get; set; }
        public int ChampionshipId { get; set; }
    }
}
