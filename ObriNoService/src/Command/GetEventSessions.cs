/*
 * Binds the get-event-sessions command name to GetEventSessionsImpl, which does the work.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class GetEventSessions : CommandBase<GetEventSessionsArgs, GetEventSessionsArgs.Response, GetEventSessionsImpl>
    {
        public override string Name => GetEventSessionsArgs.Command;
    }
}
