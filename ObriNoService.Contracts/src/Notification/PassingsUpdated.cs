/*
 * Notification payload with a constant Key, a session id and an array of PassingInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PassingsUpdated
    {
        public const string Key = "N_PASUPD";

        public int SessionId { get; set; }
        public PassingInfo[] Passings { get; set; }
    }
}
