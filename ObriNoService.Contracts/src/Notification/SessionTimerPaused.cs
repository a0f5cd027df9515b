/*
 * Notification payload with a constant Key and an elapsed time as a TimeSpan.
 */
using System;

namespace ObriNoService.Contracts.Notification
{
    public class SessionTimerPaused
    {
        public const string Key = "N_SESTMRPSD";

        public TimeSpan ElapsedTime { get; set; }
    }
}
