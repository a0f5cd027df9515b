/*
 * Registers the cancel-notification command, which forwards the notification id from the arguments
 * to the service's CancelNotification and then reports success.
 */
using ObriNoService.Contracts.Command.DriverNotification;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    public class CancelNotification : CommandBase<CancelNotificationArgs, CancelNotificationArgs.Response, CancelNotificationImpl>
    {
        public override string Name => CancelNotificationArgs.Command;
    }

    public class CancelNotificationImpl : CommandImplBase<CancelNotificationArgs, CancelNotificationArgs.Response>
    {
        private readonly INotificationService _notificationService;

        public CancelNotificationImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public override CancelNotificationArgs.Response Execute(CancelNotificationArgs args)
        {
            // Whatever this call returns is neither inspected nor waited on, so success is
            // reported as soon as the call returns without throwing.
            _notificationService.CancelNotification(args.NotificationId);
            return Success(new CancelNotificationArgs.Response());
        }
    }
}
