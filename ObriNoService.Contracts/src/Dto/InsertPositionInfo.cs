/*
 * Two positions, Before as 0 and After as 1, so Before is the default.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum InsertPositionInfo
    {
        Before,
        After
    }
}
