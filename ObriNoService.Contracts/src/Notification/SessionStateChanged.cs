/*
 * Notification payload with a constant Key, session and event ids, and the event date. It also
 * holds the new SessionState, a separate NewState string and an optional start time.
 */
using ObriNoService.Contracts.Dto;
using System;

namespace ObriNoService.Contracts.Notification
{
    public class SessionStateChanged
    {
        public const string Key = "N_SESSTATE";

        public int SessionId { get; set; }
        public int EventId { get; set; }
        public DateTime EventDate { get; set; }
        public SessionState NewStatus { get; set; }
        public string NewState { get; set; }
        public DateTime? StartTime { get; set; }
    }
}
