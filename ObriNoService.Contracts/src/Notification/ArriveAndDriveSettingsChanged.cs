/*
 * Settings snapshot message holding an event id, a separate-sessions flag, a duration as text, a
 * TimeSpan delay and three running/start/stop flags, tagged by a constant Key string.
 */
using System;

namespace ObriNoService.Contracts.Notification
{
    public class ArriveAndDriveSettingsChanged
    {
        public const string Key = "N_ADSETCHG";

        public int CurrentEventId { get; set; }
        public bool RunSeparateSessions { get; set; }
        public string SessionDuration { get; set; }
        public TimeSpan DelayBetweenSessions { get; set; }
        public bool ArriveAndDriveRunning { get; set; }
        public bool CanStartArriveAndDrive { get; set; }
        public bool CanStopArriveAndDrive { get; set; }
    }
}
