/*
 * Registers the point-scheme list command, binding GetPointSchemesArgs and its Response to
 * GetPointSchemesImpl by the contract's command name.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetPointSchemes : CommandBase<GetPointSchemesArgs, GetPointSchemesArgs.Response, GetPointSchemesImpl>
    {
        public override string Name => GetPointSchemesArgs.Command;
    }
}
