/*
 * Exposes a false start as a command. FalseStartSession maps the contract's command name to
 * FalseStartSessionImpl, which forwards the session id and the ResetClock flag to the timing
 * engine and returns whether the engine accepted the false start.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class FalseStartSession : CommandBase<FalseStartSessionArgs, FalseStartSessionArgs.Response, FalseStartSessionImpl>
    {
        public override string Name
        {
            get { return FalseStartSessionArgs.Command; }
        }
    }

    public class FalseStartSessionImpl : CommandImplBase<FalseStartSessionArgs, FalseStartSessionArgs.Response>
    {

        private readonly ITimingEngine _timingEngine;

        public FalseStartSessionImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override FalseStartSessionArgs.Response Execute(FalseStartSessionArgs args)
        {
            var sessId = args.SessionId;
            // ResetClock is passed through exactly as the caller sent it; what resetting the clock
            // does is left to the engine.
            var success = _timingEngine.FalseStart(sessId, args.ResetClock);

            return new FalseStartSessionArgs.Response()
            {
                Success = success
            };
        }
    }
}
