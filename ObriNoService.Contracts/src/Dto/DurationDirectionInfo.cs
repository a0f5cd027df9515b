/*
 * Two directions, Down as 0 and Up as 1, so Down is the default.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum DurationDirectionInfo
    {
        Down,
        Up
    }
}
