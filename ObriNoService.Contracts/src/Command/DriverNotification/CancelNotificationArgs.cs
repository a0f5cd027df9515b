/*
 * A request naming one notification to cancel by its integer NotificationId. The reply carries
 * only the base response fields and the shared command identifier.
 */
namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class CancelNotificationArgs : CommandArgsBase<CancelNotificationArgs.Response>
    {
        public static readonly string Command = "NOT_CNL";

        public int NotificationId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return CancelNotificationArgs.Command; }
            }
        }
    }
}
