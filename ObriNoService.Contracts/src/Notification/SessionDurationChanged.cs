/*
 * Notification payload with a constant Key and a duration held as text.
 */
namespace ObriNoService.Contracts.Notification
{
    public class SessionDurationChanged
    {
        public const string Key = "N_SESDUR";

        public string Duration { get; set; }
    }
}
