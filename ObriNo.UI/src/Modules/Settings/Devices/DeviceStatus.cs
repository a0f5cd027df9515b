/*
 * Device authorization states numbered from 1, so the default value zero matches no named member.
 */
namespace ObriNo.UI.Modules.Settings.Devices
{
    public enum DeviceStatus
    {
        Pending = 1,
        Authorized = 2,
        Blocked = 3
    }
}
