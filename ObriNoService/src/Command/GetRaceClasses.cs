/*
 * Registers the race-class list command, binding GetRaceClassesArgs and its Response to
 * GetRaceClassesImpl by the contract's command name.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetRaceClasses : CommandBase<GetRaceClassesArgs, GetRaceClassesArgs.Response, GetRaceClassesImpl>
    {
        public override string Name => GetRaceClassesArgs.Command;
    }
}
