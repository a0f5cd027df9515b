/*
 * Holds one driver notification and turns its displayed and dismissed times into a Pending,
 * Playing or Complete status. Like the other auto-properties, the computed flags raise no change
 * notifications.
 */
using System;

using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews
{
    public class NotificationViewModel : NotifyObject
    {
        public int DriverNotificationId { get; set; }        
        public DriverNotificationType Type { get; set; }  
        public string Message { get; set; }        
        public int RaceCompetitorId { get; set; }
        public string CompetitorNumber { get; set; }
        public string CompetitorName { get; set; }
        public string Image { get; set; }
        public DateTime? WarningDisplayed { get; set; }
        public DateTime WarningIssued { get; set; }
        public DateTime? WarningDismissed { get; set; }

        public string NumberPlateColour { get; set; }

        public string NumberPlateTextColour { get; set; }

        /// <summary>
        /// A competitor number with no matched race competitor (id 0) marks a competitor not found
        /// in the race; a blank number is never unknown.
        /// </summary>
        public bool IsUnknownCompetitor => !string.IsNullOrWhiteSpace(CompetitorNumber) &&
                                           RaceCompetitorId == 0;

        public bool IsPlaying => WarningDisplayed.HasValue && !WarningDismissed.HasValue;
        public bool HasPlayed => WarningDisplayed.HasValue && WarningDismissed.HasValue;

        /// <summary>
        /// HasPlayed is checked first; dismissed without ever being displayed matches neither flag,
        /// so it reads "Pending".
        /// </summary>
        public string Status => HasPlayed ? "Complete" :
                                IsPlaying ? "Playing" :
                                "Pending";
    }
}
