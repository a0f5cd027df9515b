/*
 * Notification payload with a constant Key, session and event ids, and the last printed time.
 */
using System;

namespace ObriNoService.Contracts.Notification
{
    public class SessionPrinted
    {
        public const string Key = "N_UPDSESPRTD";

        public int SessionId { get; set; }
        public int EventId { get; set; }
        public DateTime LastPrinted { get; set; }
    }
}
