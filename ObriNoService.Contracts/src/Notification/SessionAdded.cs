/*
 * Notification payload with a constant Key, an event id and a session id.
 */
namespace ObriNoService.Contracts.Notification
{
    public class SessionAdded
    {
        public const string Key = "N_ADDSES";

        public int EventId { get; set; }
        public int SessionId { get; set; }
    }
}
