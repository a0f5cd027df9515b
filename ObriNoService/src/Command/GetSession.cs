/*
 * Registers the single-session command, binding GetSessionArgs and its Response to GetSessionImpl
 * under the contract's command name.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetSession : CommandBase<GetSessionArgs, GetSessionArgs.Response, GetSessionImpl>
    {
        public override string Name => GetSessionArgs.Command;
    }
}
