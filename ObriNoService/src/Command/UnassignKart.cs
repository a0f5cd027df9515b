/*
 * Registers UnassignKartArgs.Command as the name of a command carried out by UnassignKartImpl.
 */
using ObriNoService.Command;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class UnassignKart : CommandBase<UnassignKartArgs, UnassignKartArgs.Response, UnassignKartImpl>
    {
        public override string Name => UnassignKartArgs.Command;
    }
}
