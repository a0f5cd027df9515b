/*
 * Automatic is 1, so Manual is 2 and Disabled is 3, and a default 0 names no mode.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum StartupModeInfo
    {
        Automatic = 1,
        Manual,
        Disabled
    }
}
