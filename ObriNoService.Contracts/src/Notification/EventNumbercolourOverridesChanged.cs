/*
 * Notification payload with a constant Key, scoped by both an event id and a championship id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class EventNumbercolourOverridesChanged
    {
        public const string Key = "N_EVTCOLOVRDCHG";

        public int EventId { get; set; }

        public int ChampionshipId { get; set; }
    }
}
