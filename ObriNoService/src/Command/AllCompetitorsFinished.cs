/*
 * Exposes the timing engine's all-competitors-finished action as a command: the command class
 * binds the contract's argument and response types to the implementation, and the implementation
 * passes the session id to the engine and returns its boolean outcome as the response's Success
 * flag.
 */
using ObriNoService.Contracts.Command;
using System.Reactive.Linq;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class AllCompetitorsFinished : CommandBase<AllCompetitorsFinishedArgs, AllCompetitorsFinishedArgs.Response, AllCompetitorsFinishedImpl>
    {
        public override string Name => AllCompetitorsFinishedArgs.Command;
    }

    public class AllCompetitorsFinishedImpl : CommandImplBase<AllCompetitorsFinishedArgs, AllCompetitorsFinishedArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public AllCompetitorsFinishedImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override AllCompetitorsFinishedArgs.Response Execute(AllCompetitorsFinishedArgs args)
        {
            var sessionId = args.SessionId;
            // The engine's result is passed through unchanged and nothing is caught here, so any
            // engine exception reaches the caller.
            var result = _timingEngine.AllCompetitorsFinished(sessionId);
            return new AllCompetitorsFinishedArgs.Response
            {
                Success = result
            };
        }
    }
}
