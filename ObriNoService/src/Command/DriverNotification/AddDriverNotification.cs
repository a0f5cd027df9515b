/*
 * Binds the add-driver-notification command to its contract's command name, with
 * AddDriverNotificationImpl doing the work.
 */
using ObriNoService.Contracts.Command.DriverNotification;
using RaceManagement.Core.Model.Display;

namespace ObriNoService.Command.DriverNotification
{
    public class AddDriverNotification : CommandBase<AddDriverNotificationArgs, AddDriverNotificationArgs.Response, AddDriverNotificationImpl>
    {
        public override string Name => AddDriverNotificationArgs.Command;
    }
}
