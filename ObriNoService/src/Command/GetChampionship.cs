/*
 * Registers the single-championship query command and binds it to GetChampionshipImpl.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetChampionship : CommandBase<GetChampionshipArgs, GetChampionshipArgs.Response, GetChampionshipImpl>
    {
        public override string Name { get { return GetChampionshipArgs.Command; } }
    }
}
