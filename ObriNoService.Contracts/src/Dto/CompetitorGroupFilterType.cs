/*
 * Values start at 1, so a default 0 matches no named member; the two aliases repeat them.
 */
namespace ObriNoService.Contracts.Dto
{
    public enum CompetitorGroupFilterType
    {
        Group = 1,
        RaceClass = 2,
        CompetitorGroup = Group,
        ClassLevel = RaceClass
    }
}
