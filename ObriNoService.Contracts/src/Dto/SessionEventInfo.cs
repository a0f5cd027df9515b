/*
 * Carries one logged session event: its id, event type, date and text.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    public class SessionEventInfo
    {
        public int SessionEventId { get; set; }
        public SessionEventTypeInfo EventType { get; set; }
        public DateTime EventDate { get; set; }
        public string Text { get; set; }
    }
}
