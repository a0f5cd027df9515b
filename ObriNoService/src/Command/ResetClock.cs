/*
 * Resets a session's race clock through the timing engine and returns the engine's boolean result
 * as the response's Success value.
 */
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class ResetClock : CommandBase<ResetClockArgs, ResetClockArgs.Response, ResetClockImpl>
    {
        public override string Name => ResetClockArgs.Command;
    }

    public class ResetClockImpl : CommandImplBase<ResetClockArgs, ResetClockArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public ResetClockImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override ResetClockArgs.Response Execute(ResetClockArgs args)
        {
            var sessionId = args.SessionId;

            var result = _timingEngine.ResetRaceClock(sessionId);

            // The response is built directly rather than through Success(...), so a false result
            // from the engine reaches the caller as Success = false.
            return new ResetClockArgs.Response { Success = result };
        }
    }
}
