/*
 * Tiebreak categories numbered 0 to 2, with None as 0 and so the default.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum TiebreakCategoryInfo
    {
        None,
        Laptime,
        Points
    }
}
