/*
 * Binds the copy-championship command name to its args, response and implementation types.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class CopyChampionship : CommandBase<CopyChampionshipArgs, CopyChampionshipArgs.Response, CopyChampionshipImpl>
    {
        public override string Name => CopyChampionshipArgs.Command;
    }
}
