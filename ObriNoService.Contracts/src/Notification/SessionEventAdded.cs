/*
 * Notification payload with a constant Key describing one session event: its id, session id, type
 * info, date and time, optional timing timestamp and text.
 */
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using System;

namespace ObriNoService.Contracts.Notification
{
    public class SessionEventAdded
    {
        public const string Key = "N_SESEVTADD";

        public int SessionEventId { get; set; }
        public int SessionId { get; set; }
        public SessionEventTypeInfo Type { get; set; }
        public DateTime EventDateTime { get; set; }
        /// <summary>
        /// Nullable, so a session event may carry no timing timestamp while EventDateTime is always
        /// set.
        /// </summary>
        public TimeStamp? Timestamp { get; set; }
        public string Text { get; set; }
    }
}
