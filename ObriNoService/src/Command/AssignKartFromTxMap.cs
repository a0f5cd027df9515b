/*
 * Ties the kart-from-transponder-map command name to its argument and response types and to
 * AssignKartFromTxMapImpl.
 */
using ObriNoService.Command;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class AssignKartFromTxMap : CommandBase<AssignKartFromTxMapArgs, AssignKartFromTxMapArgs.Response, AssignKartFromTxMapImpl>
    {
        public override string Name => AssignKartFromTxMapArgs.Command;
    }
}
