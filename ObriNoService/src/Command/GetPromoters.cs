/*
 * Registers the promoter list command, tying GetPromotersArgs and its Response to GetPromotersImpl
 * under the contract's command name.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetPromoters : CommandBase<GetPromotersArgs, GetPromotersArgs.Response, GetPromotersImpl>
    {
        public override string Name => GetPromotersArgs.Command;
    }
}
