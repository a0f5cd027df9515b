/*
 * Carries one driver notification as plain settable properties with no logic; the display window,
 * cancellation and seen time are nullable, so each can be left unset.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Notification shown to drivers. The competitor fields are filled only for a driver-specific
    /// notification; otherwise only CompetitorNumber may be set.
    /// </summary>
    public class DriverNotificationInfo
    {
        public int DriverNotificationId { get; set; }
        public int SessionId { get; set; }
        public DriverNotificationType NotificationType { get; set; }
        public int Priority { get; set; }
        public bool? IsCancelled { get; set; }
        /// <summary>
        /// Both display times are optional, and nothing here requires the end to follow the start.
        /// </summary>
        public DateTime? DisplayStartTime { get; set; }
        public DateTime? DisplayEndTime { get; set; }
        public string NotificationMessage { get; set; }
        public DateTime RequestedTime { get; set; }
        public bool IsDriverSpecific { get; set; }
        /// <summary>
        /// This is not nullable, so on a notification that is not driver-specific it reads as 0
        /// unless set.
        /// </summary>
        public int RaceCompetitorId { get; set; }
        public string CompetitorNumber { get; set; }
        public string CompetitorName { get; set; }
        public string NumberPlateColour { get; set; }
        public string NumberPlateTextColour { get; set; }
        public string CompetitorClassCode { get; set; }
        public DateTime? SeenTime { get; set; }
    }
}
