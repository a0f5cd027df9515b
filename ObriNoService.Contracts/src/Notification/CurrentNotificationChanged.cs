/*
 * Notification payload with a constant Key, a driver notification type enum and two number
 * strings.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Notification
{
    public class CurrentNotificationChanged
    {
        public const string Key = "N_CURNOTCNG";

        public DriverNotificationType NotificationType { get; set; }
        public string Number1 { get; set; }
        public string Number2 { get; set; }
    }
}
