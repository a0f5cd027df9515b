/*
 * Ways of assigning competitors to groups; None is zero and the default.
 */
namespace ObriNoService.Contracts.Dto.Template
{
    public enum CompetitorGroupAssignment { None, Random, OddEven, EvenOdd, ChampionshipPosition }
}
