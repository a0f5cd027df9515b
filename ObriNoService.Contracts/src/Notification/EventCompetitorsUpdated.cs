/*
 * Notification payload with a constant Key, an event id and an array of championship ids.
 */
namespace ObriNoService.Contracts.Notification
{
    public class EventCompetitorsUpdated
    {
        public const string Key = "N_UPDEVTCOMPS";

        public int EventId { get; set; }
        public int[] ChampionshipIds { get; set; }
    }
}
