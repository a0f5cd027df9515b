/*
 * Exposes the end-run command under the name defined on EndRunArgs, and hands the work to the
 * timing engine. The session, the race competitor and the print flag go straight to the engine.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class EndRun : CommandBase<EndRunArgs, EndRunArgs.Response, EndRunImpl>
    {
        public override string Name
        {
            get { return EndRunArgs.Command; }
        }
    }

    public class EndRunImpl : CommandImplBase<EndRunArgs, EndRunArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public EndRunImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override EndRunArgs.Response Execute(EndRunArgs args)
        {
            // Nothing is thrown on failure here; a false result from the engine comes back as
            // Success = false.
            var success = _timingEngine.EndRun(args.SessionId, args.RaceCompetitorId, args.PrintCompetitorResult);

            return new EndRunArgs.Response
            {
                Success = success
            };
        }
    }
}
