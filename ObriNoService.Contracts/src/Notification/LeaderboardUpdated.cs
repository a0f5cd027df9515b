/*
 * Notification payload with a constant Key and a single event id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class LeaderboardUpdated
    {
        public const string Key = "N_UPDLDBRD";

        public int EventId { get; set; }
    }
}
