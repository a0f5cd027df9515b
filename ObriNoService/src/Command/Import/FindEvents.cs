/*
 * Binds the find-import-events command name to FindImportEventsArgs, its Response type and
 * FindEventsImpl.
 */
using ObriNoService.Contracts.Command.Import;

namespace ObriNoService.Command.Import
{
    public class FindEvents : CommandBase<FindImportEventsArgs, FindImportEventsArgs.Response, FindEventsImpl>
    {
        public override string Name => FindImportEventsArgs.Command;
    }
}
