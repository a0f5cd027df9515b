/*
 * Notification payload with a constant Key, a session id, its TimingState and an under-yellow
 * flag.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class TimingStateChanged
    {
        public const string Key = "N_TSTATE";

        public int SessionId { get; set; }
        public TimingState TimingState { get; set; }
        public bool UnderYellow { get; set; }
    }
}
