/*
 * Ties the result-adjustment command name to its argument and response types and to
 * ApplyResultAdjustmentImpl, which does the work.
 */
using ObriNoService.Command;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class ApplyResultAdjustment : CommandBase<ApplyResultAdjustmentArgs, ApplyResultAdjustmentArgs.Response, ApplyResultAdjustmentImpl>
    {
        public override string Name => ApplyResultAdjustmentArgs.Command;
    }
}
