/*
 * Notification payload with a constant Key, a session id and message text.
 */
namespace ObriNoService.Contracts.Notification
{
    public class SessionWarning
    {
        public const string Key = "N_WARN";

        public int SessionId { get; set; }
        public string Message { get; set; }
    }
}
