/*
 * Binds the delete-merge command name to its args, response and implementation types.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class DeleteMerge : CommandBase<DeleteMergeArgs, DeleteMergeArgs.Response, DeleteMergeImpl>
    {
        public override string Name => DeleteMergeArgs.Command;
    }
}
