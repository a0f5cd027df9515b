/*
 * Starts a yellow flag for one session by passing the request's session id to the timing engine.
 * The engine's boolean result is returned as the response's Success flag, and no database work or
 * messages are involved.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class StartYellowFlag : CommandBase<StartYellowFlagArgs, StartYellowFlagArgs.Response, StartYellowFlagImpl>
    {
        public override string Name => StartYellowFlagArgs.Command;
    }

    public class StartYellowFlagImpl : CommandImplBase<StartYellowFlagArgs, StartYellowFlagArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        public StartYellowFlagImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override StartYellowFlagArgs.Response Execute(StartYellowFlagArgs args)
        {
            var sessionId = args.SessionId;
            // A false result from the engine is only reported through Success; nothing here throws
            // for it.
            var success =_timingEngine.StartYellowFlag(sessionId);

            return new StartYellowFlagArgs.Response { Success = success };
        }
    }
}
