/*
 * Notification payload with a constant Key and two core timestamps, time and running time.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Notification
{
    public class SessionTimeChanged
    {
        public const string Key = "N_SESTIME";

        public TimeStamp Time { get; set; }
        public TimeStamp RunningTime { get; set; }
    }
}
