/*
 * Registers the clear-current-notification command, which passes the notification type and id to
 * the notification service and waits a bounded time for the work to finish before reporting
 * success.
 */
using System;
using ObriNoService.Contracts.Command.DriverNotification;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    public class ClearCurrentNotification:CommandBase<ClearCurrentNotificationArgs,ClearCurrentNotificationArgs.Response,ClearCurrentNotificationImpl>
    {
        public override string Name => ClearCurrentNotificationArgs.Command;
    }

    public class ClearCurrentNotificationImpl : CommandImplBase<ClearCurrentNotificationArgs, ClearCurrentNotificationArgs.Response>
    {
        private readonly INotificationService _notificationService;

        public ClearCurrentNotificationImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public override ClearCurrentNotificationArgs.Response Execute(ClearCurrentNotificationArgs args)
        {
            // The bool from Wait is ignored, so after 10 seconds the command still reports
            // success. A task that faults before then makes Wait throw an AggregateException.
            _notificationService.ClearCurrentNotification(args.NotificationType, args.NotificationId).Wait(TimeSpan.FromSeconds(10));
            return Success(new ClearCurrentNotificationArgs.Response());
        }
    }
}
