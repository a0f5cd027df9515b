/*
 * Display connection states numbered 0 to 4, so a default value is Disabled.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum DisplayState
    {
        Disabled,
        Disconnected,
        Connected,
        Slow,
        Errored
    }
}
