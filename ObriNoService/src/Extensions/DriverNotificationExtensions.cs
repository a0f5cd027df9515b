/*
 * Maps a driver notification to its transfer object. The fields shared by all notifications are
 * copied first, then the concrete subtype decides the rest. A SpecificDriverNotification adds the
 * targeted race competitor's id, number, name, plate colours, class code and seen time. An
 * UnspecificDriverNotification adds only a competitor number, and any other type keeps just the
 * shared fields.
 */
using System.Linq;

using ObriNoService.Contracts.Dto;

using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Extensions
{
    public static class DriverNotificationExtensions
    {
        /// <summary>
        /// Maps a driver notification to the DriverNotificationInfo DTO
        /// </summary>
        /// <param name="notification">A DriverNotification</param>
        public static DriverNotificationInfo ToDriverNotificationInfo(this DriverNotification notification)
        {
            // Session id is 0 when the notification has no session.
            var dto = new DriverNotificationInfo
                             {
                                 DriverNotificationId = notification.Id,
                                 SessionId = notification.Session == null ? 0 : notification.Session.Id,
                                 NotificationType = notification.NotificationType,
                                 Priority = notification.Priority,
                                 IsCancelled = notification.IsCancelled,
                                 DisplayStartTime = notification.DisplayStartTime,
                                 DisplayEndTime = notification.DisplayEndTime,
                                 NotificationMessage = notification.NotificationMessage,
                                 RequestedTime = notification.RequestedTime
                             };

            // IsDriverSpecific is set to true only in this branch.
            var specificNotification = notification as SpecificDriverNotification;
            if (specificNotification != null)
            {
                dto.IsDriverSpecific = true;
                dto.RaceCompetitorId = specificNotification.RaceCompetitor.Id;
                // The number shown is the first kart's number when IsOwnerDriver compares equal to
                // false and the competitor has karts. Otherwise it is the competitor's own number.
                dto.CompetitorNumber = specificNotification.RaceCompetitor.IsOwnerDriver == false &&
                                       specificNotification.RaceCompetitor.Karts.Any() ?
                                       specificNotification.RaceCompetitor.Karts.First().Number :
                                       specificNotification.RaceCompetitor.CompetitorNumber;

                dto.CompetitorName = specificNotification.RaceCompetitor.CompetitorName;
                dto.NumberPlateColour = specificNotification.RaceCompetitor.GetNumberPlateColour();
                dto.NumberPlateTextColour = specificNotification.RaceCompetitor.GetNumberPlateTextColour();
                dto.CompetitorClassCode = specificNotification.RaceCompetitor.RaceClassCode;
                dto.SeenTime = specificNotification.SeenTime;
            }
            else
            {
                // Reached only for notifications that are not driver-specific. Types other than
                // UnspecificDriverNotification fall through with no competitor number set.
                var unspecificNotification = notification as UnspecificDriverNotification;

                if (unspecificNotification != null)
                {
                    dto.CompetitorNumber = unspecificNotification.CompetitorNumber;
                }
            }

            return dto;
        }
    }
}
