/*
 * A request that clears the current notification of a given DriverNotificationType. NotificationId
 * is nullable, so a request may leave out which notification is meant.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class ClearCurrentNotificationArgs : CommandArgsBase<ClearCurrentNotificationArgs.Response>
    {
        public static readonly string Command = "NOT_CLRCUR";

        public DriverNotificationType NotificationType { get; set; }

        public int? NotificationId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return ClearCurrentNotificationArgs.Command; }
            }
        }
    }
}
