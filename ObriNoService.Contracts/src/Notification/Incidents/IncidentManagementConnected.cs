/*
 * Notification payload with a constant Key and two nullable times, either of which may be null.
 */
using System;

namespace ObriNoService.Contracts.Notification.Incidents
{
    public class IncidentManagementConnected
    {
        public const string Key = "N_INCDTMGMTCNT";

        public DateTime? LastMsgTime { get; set; }
        public DateTime? LastSync { get; set; }
    }
}
