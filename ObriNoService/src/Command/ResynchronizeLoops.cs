/*
 * Registers the loop resynchronize command, binding ResynchronizeLoopsArgs and its Response to
 * ResynchronizeLoopsImpl under the contract's command name.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class ResynchronizeLoops : CommandBase<ResynchronizeLoopsArgs, ResynchronizeLoopsArgs.Response, ResynchronizeLoopsImpl>
    {
        public override string Name => ResynchronizeLoopsArgs.Command;
    }
}
