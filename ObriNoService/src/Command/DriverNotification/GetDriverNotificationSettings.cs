/*
 * Builds the driver notification settings response by waiting for a non-null display state from
 * the notification service and combining it with the service's current ShowKnob and Filter values.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ObriNoService.Contracts.Command.DriverNotification;
using RaceManagement.Timing.Engine.Notification;

namespace ObriNoService.Command.DriverNotification
{
    public class GetDriverNotificationSettings : CommandBase<GetDriverNotificationSettingsArgs, GetDriverNotificationSettingsArgs.Response, GetDriverNotificationSettingsImpl>
    {
        public override string Name => GetDriverNotificationSettingsArgs.Command;
    }

    public class GetDriverNotificationSettingsImpl : CommandImplBase<GetDriverNotificationSettingsArgs, GetDriverNotificationSettingsArgs.Response>
    {
        private readonly INotificationService _notificationService;

        public GetDriverNotificationSettingsImpl(INotificationService notificationService)
        {
            _notificationService = notificationService;
        }

        public override GetDriverNotificationSettingsArgs.Response Execute(GetDriverNotificationSettingsArgs args)
        {
            // The subscription starts here and completes on the first non-null display state, so a
            // state published before this call is seen only if the observable replays it to new
            // subscribers. If the sequence ends with no non-null value, the task faults and Wait
            // throws.
            var task = _notificationService.DisplayStateChanged.Where(x => x!=null).Take(1).ToTask();

            // The wait is capped at 2 seconds; without a value by then the command fails.
            if (!task.Wait(TimeSpan.FromSeconds(2)))
                throw new TimeoutException("No display state was received within 2 seconds.");
            var showKnob = _notificationService.ShowKnob;
            var filter = _notificationService.Filter;
            
            // Item1 of the display state becomes EflagEnabled and Item2 becomes CanEnableEflag.
            return Success(new GetDriverNotificationSettingsArgs.Response
            {
                EflagEnabled = task.Result.Item1, 
                CanEnableEflag = task.Result.Item2, 
                ShowKnob = showKnob,
                Filter = filter
            });
        }
    }
}
