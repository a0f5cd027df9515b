/*
 * Exposes starting a session as a command. StartSession maps the contract's command name to
 * StartSessionImpl, which hands the requested session id to the timing engine's StartRace. It
 * returns the engine's boolean as Success, so a refused start comes back as false.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command
{
    public class StartSession : CommandBase<StartSessionArgs, StartSessionArgs.Response, StartSessionImpl>
    {
        public override string Name
        {
            get { return StartSessionArgs.Command; }
        }
    }

    public class StartSessionImpl : CommandImplBase<StartSessionArgs, StartSessionArgs.Response>
    {

        private readonly ITimingEngine _timingEngine;
        private readonly ITimingSettings _timingSettings;

        public StartSessionImpl(ITimingEngine timingEngine, ITimingSettings timingSettings)
        {
            _timingEngine = timingEngine;
            _timingSettings = timingSettings;
        }

        public override StartSessionArgs.Response Execute(StartSessionArgs args)
        {
            var sessId = args.SessionId;
            // The response is built directly from the engine's result, without extra checks on the
            // session id.
            var success = _timingEngine.StartRace(sessId);

            return new StartSessionArgs.Response()
            {
                Success = success
            };
        }
    }
}
