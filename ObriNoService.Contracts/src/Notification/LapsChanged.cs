/*
 * Notification payload with a constant Key, a session id, an array of changed laps and a maximum
 * sequence number.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class LapsChanged
    {
        public const string Key = "N_LPSCHG";

        public int SessionId { get; set; }
        public LapInfo[] ChangedLaps { get; set; }
        public int MaxSequence { get; set; }
    }
}
