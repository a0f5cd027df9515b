/*
 * Binds the copy-competitors-from-session command name to its args, response and implementation
 * types.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class CopyCompetitorsFromSession : CommandBase<CopyCompetitorsFromSessionArgs, CopyCompetitorsFromSessionArgs.Response, CopyCompetitorsFromSessionImpl>
    {
        public override string Name => CopyCompetitorsFromSessionArgs.Command;
    }
}
