/*
 * Notification payload with a constant Key, session and event ids, and a confirmed-result-changed
 * flag.
 */
namespace ObriNoService.Contracts.Notification
{
    public class SessionUpdated
    {
        public const string Key = "N_UPDSES";

        public int SessionId { get; set; }
        public int EventId { get; set; }
        public bool ConfirmedResultChanged { get; set; }
    }
}
