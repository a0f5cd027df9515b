/*
 * A request for the notifications of one session, named by SessionId. The reply returns them as a
 * DriverNotificationInfo array under the same command identifier.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class GetNotificationsArgs : CommandArgsBase<GetNotificationsArgs.Response>
    {
        public static readonly string Command = "NOT_GETALL";

        public int SessionId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return GetNotificationsArgs.Command; }
            }

            public DriverNotificationInfo[] Notifications { get; set; }
        }
    }
}
