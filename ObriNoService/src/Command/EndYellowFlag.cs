/*
 * Starts ending a yellow flag for one session by handing the request's session id to the timing
 * engine. The engine's boolean result is returned unchanged as the response's Success flag, and
 * this command uses no database session and sends no messages.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class EndYellowFlag : CommandBase<EndYellowFlagArgs, EndYellowFlagArgs.Response, EndYellowFlagImpl>
    {
        public override string Name => EndYellowFlagArgs.Command;
    }    

    public class EndYellowFlagImpl : CommandImplBase<EndYellowFlagArgs, EndYellowFlagArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        public EndYellowFlagImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override EndYellowFlagArgs.Response Execute(EndYellowFlagArgs args)
        {
            var sessionId = args.SessionId;
            // A false result from the engine is only reported through Success; nothing here throws
            // for it.
            var success = _timingEngine.EndYellowFlag(sessionId);

            return new EndYellowFlagArgs.Response { Success = success };
        }
    }
}
