/*
 * Exposes ending a timing session as a command. EndSession maps the contract's command name to
 * EndSessionImpl, which passes the requested session id to the injected timing engine and reports
 * the engine's yes/no answer.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class EndSession : CommandBase<EndSessionArgs, EndSessionArgs.Response, EndSessionImpl>
    {
        public override string Name
        {
            get { return EndSessionArgs.Command; }
        }
    }

    public class EndSessionImpl : CommandImplBase<EndSessionArgs, EndSessionArgs.Response>
    {

        private readonly ITimingEngine _timingEngine;

        public EndSessionImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override EndSessionArgs.Response Execute(EndSessionArgs args)
        {
            var sessId = args.SessionId;
            // The engine's boolean becomes Success unchanged, so a refused end comes back as false
            // rather than as an error.
            var success = _timingEngine.EndRace(sessId);

            return new EndSessionArgs.Response()
            {
                Success = success
            };
        }
    }
}
