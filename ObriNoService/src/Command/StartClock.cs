/*
 * Starts the race clock for a session by passing the session id to the timing engine. The engine's
 * boolean result is returned as the response's Success flag, and the id itself is not checked
 * here.
 */
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class
        StartClock : CommandBase<StartClockArgs, StartClockArgs.Response, StartClockImpl>
    {
        #region Overrides of CommandBase<StartClockArgs,StartClockArgs.Response,StartClockImpl>

        public override string Name => StartClockArgs.Command;

        #endregion
    }

    public class StartClockImpl :
        CommandImplBase<StartClockArgs, StartClockArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public StartClockImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        #region Overrides of CommandImplBase<StartClockArgs,StartClockArgs.Response>

        public override StartClockArgs.Response Execute(StartClockArgs args)
        {
            var sessionId = args.SessionId;
            // A false result is reported in the response, not thrown.
            var success = _timingEngine.StartRaceClock(sessionId);
            return new StartClockArgs.Response(){Success = success};
        }

        #endregion
    }
}
