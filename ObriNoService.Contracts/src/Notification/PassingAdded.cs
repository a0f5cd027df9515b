/*
 * Notification payload with a constant Key, a session id and one PassingInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PassingAdded
    {
        public const string Key = "N_PASADD";

        public int SessionId { get; set; }
        public PassingInfo Passing { get; set; }
    }
}
