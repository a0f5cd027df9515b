/*
 * Binds the contract's merge-result adjustment command name to ApplyMergeResultAdjustmentImpl
 * through CommandBase's type parameters.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class ApplyMergeResultAdjustment:
        CommandBase<ApplyMergeResultAdjustmentArgs, ApplyMergeResultAdjustmentArgs.Response, ApplyMergeResultAdjustmentImpl>
    {
        public override string Name => ApplyMergeResultAdjustmentArgs.Command;
    }
}
