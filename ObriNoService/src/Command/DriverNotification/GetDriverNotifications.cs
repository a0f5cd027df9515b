/*
 * Registers the get-notifications command, which fetches the notifications the service holds for
 * the given session and returns them as DTOs built by the ToDriverNotificationInfo extension.
 */
using System.Linq;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Extensions;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    public class GetNotifications : CommandBase<GetNotificationsArgs, GetNotificationsArgs.Response, GetNotificationsImpl>
    {
        public override string Name => GetNotificationsArgs.Command;
    }

    public class GetNotificationsImpl : CommandImplBase<GetNotificationsArgs, GetNotificationsArgs.Response>
    {
        private readonly INotificationService _notificationService;

        public GetNotificationsImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public override GetNotificationsArgs.Response Execute(GetNotificationsArgs args)
        {
            // ToArray materialises the mapped sequence here, so the response carries a fixed
            // snapshot. If the service returns no notifications, the response holds an empty array
            // rather than null.
            var notifications = _notificationService.GetAllNotificationsForSession(args.SessionId)
                .Select(n => n.ToDriverNotificationInfo())
                .ToArray();

            return Success(new GetNotificationsArgs.Response {Notifications = notifications});
        }
    }
}
