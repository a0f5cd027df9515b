/*
 * Notification payload with a constant Key, event and session ids, an array of dependant session
 * ids, and the session's competitor entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class SessionGridChanged
    {
        public const string Key = "N_SESGRDCHG";

        public int EventId { get; set; }
        public int SessionId { get; set; }
        public int[] DependantSessions { get; set; }
        public SessionCompetitorInfo[] SessionCompetitors { get; set; }
    }
}
