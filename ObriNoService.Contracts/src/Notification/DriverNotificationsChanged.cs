/*
 * Notification carrying only a constant Key; no payload properties are declared.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Notification
{
    public class DriverNotificationsChanged
    {
        public const string Key = "N_NOTCNG";

    }
}
