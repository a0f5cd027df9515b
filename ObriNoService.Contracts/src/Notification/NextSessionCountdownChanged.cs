/*
 * Message carrying a session id and a remaining-seconds count held as a long, tagged by a constant
 * Key string.
 */
namespace ObriNoService.Contracts.Notification
{
    public class NextSessionCountdownChanged
    {
        public const string Key = "N_NSESCNTD";
        public int CurrentSessionId { get; set; }
        public long RemainingSeconds { get; set; }
    }
}
