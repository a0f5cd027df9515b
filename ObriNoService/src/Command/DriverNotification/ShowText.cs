/*
 * Sends free text to the notification service and waits up to ten seconds for it before reporting
 * success.
 */
using System;
using ObriNoService.Contracts.Command.DriverNotification;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    public class ShowText : CommandBase<ShowTextArgs, ShowTextArgs.Response, ShowTextImpl>
    {
        public override string Name => ShowTextArgs.Command;
    }

    public class ShowTextImpl : CommandImplBase<ShowTextArgs, ShowTextArgs.Response>
    {
        private readonly INotificationService _notificationService;

        public ShowTextImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public override ShowTextArgs.Response Execute(ShowTextArgs args)
        {
            // A timed-out Wait is ignored, but a faulted task rethrows inside an
            // AggregateException, so no response is returned.
            _notificationService.ShowText(args.Text).Wait(TimeSpan.FromSeconds(10));
            return Success(new ShowTextArgs.Response());
        }
    }
}
