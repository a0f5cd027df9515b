/*
 * Binds the apply-competitor-changes arguments, response and implementation into one command,
 * whose name comes from the arguments contract's constant.
 */
using ObriNoService.Contracts.Command.Import;

namespace ObriNoService.Command.Import
{
    public class ApplyCompetitorChanges : CommandBase<ApplyCompetitorChangesArgs, ApplyCompetitorChangesArgs.Response, ApplyCompetitorChangesImpl>
    {
        public override string Name
        {
            get { return ApplyCompetitorChangesArgs.Command; }
        }
    }
}
