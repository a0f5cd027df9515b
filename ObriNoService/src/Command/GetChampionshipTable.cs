/*
 * Names the championship-table command after GetChampionshipTableArgs.Command and pairs its
 * argument and response types with GetChampionshipTableImpl through CommandBase.
 */
namespace ObriNoService.Command
{
    using ObriNoService.Contracts.Command;

    public class GetChampionshipTable : CommandBase<GetChampionshipTableArgs, GetChampionshipTableArgs.Response, GetChampionshipTableImpl>
    {
        public override string Name => GetChampionshipTableArgs.Command;
    }
}
