/*
 * Message pairing an int session id with a SessionInfo, tagged by a constant Key string.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class ActiveSessionChanged
    {
        public const string Key = "N_SES";
        public int OldSessionId { get; set; }
        public SessionInfo Session { get; set; }
    }
}
