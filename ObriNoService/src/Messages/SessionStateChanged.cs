/*
 * Message that carries a session's id and its new race status.
 */
using RaceManagement.Core.Model;

namespace ObriNoService.Messages
{
    public class SessionStateChanged
    {
        public int SessionId { get; set; }
        public RaceStatus Status { get; set; }
    }
}
