/*
 * Binds the find-import-changes arguments, response and implementation into a command named by the
 * arguments contract's constant.
 */
using ObriNoService.Contracts.Command.Import;

namespace ObriNoService.Command.Import
{
    public class FindImportChanges : CommandBase<FindImportChangesArgs, FindImportChangesArgs.Response, FindImportChangesImpl>
    {
        public override string Name
        {
            get { return FindImportChangesArgs.Command; }
        }
    }
}
