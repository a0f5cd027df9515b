/*
 * Reboots the first eflag display found by the display manager, after checking that its address
 * starts with an IP address. The display object is passed to the reboot call along with that
 * address.
 */
using System;
using System.Linq;
using System.Net;
using ObriNoService.Command.Displays;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Displays;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command.DriverNotification
{
    public class RestartFflag : CommandBase<RestartFflagArgs, RestartFflagArgs.Response, RestartFflagImpl>
    {
        public override string Name => RestartFflagArgs.Command;
    }

    public class RestartFflagImpl : CommandImplBase<RestartFflagArgs, RestartFflagArgs.Response>
    {
        private readonly IDisplayManager _displays;
        
        public RestartFflagImpl(IDisplayManager displays)
        {
            _displays = displays;
        }

        public override RestartFflagArgs.Response Execute(RestartFflagArgs args)
        {
            var displayingComponent = _displays.Displays.Select(d => d.Item2).OfType<PrivenexEFlagNotificationDisplay>().FirstOrDefault();
            if (displayingComponent == null )
            {
                // The message names DriverNotificationDisplay, although the search is for
                // PrivenexEFlagNotificationDisplay.
                throw new Exception("DriverNotificationDisplay not found");
            }

            // The host part before ':' must parse as an IP address; a host name is rejected with
            // the full address in the message.
            var addressParts = displayingComponent.Address.Split(':');
            if (addressParts.Length < 1 || !IPAddress.TryParse(addressParts[0], out IPAddress ipaddr))
            {
                throw new Exception($"Invalid address ({displayingComponent.Address})");
            }

            var eflag = new EflagAdminClient();
            eflag.Reboot(ipaddr, displayingComponent);
            return Success(new RestartFflagArgs.Response{});
        }
    }
}
