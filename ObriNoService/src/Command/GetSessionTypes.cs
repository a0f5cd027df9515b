/*
 * Registers the session-type list command, binding GetSessionTypesArgs and its Response to
 * GetSessionTypesImpl by the contract's command name.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetSessionTypes : CommandBase<GetSessionTypesArgs, GetSessionTypesArgs.Response, GetSessionTypesImpl>
    {
        public override string Name => GetSessionTypesArgs.Command;
    }
}
