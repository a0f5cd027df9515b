/*
 * Asks the timing engine to get missed laps and replies with an empty success response, so the
 * engine call is the command's only effect.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetMissedLaps : CommandBase<GetMissedLapsArgs, GetMissedLapsArgs.Response, GetMissedLapsImpl>
    {
        public override string Name => GetMissedLapsArgs.Command;
   }


    public class GetMissedLapsImpl : CommandImplBase<GetMissedLapsArgs, GetMissedLapsArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public GetMissedLapsImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        /// <summary>
        /// No Dispose override is present, so the timing engine is not disposed by this command.
        /// </summary>
        public override GetMissedLapsArgs.Response Execute(GetMissedLapsArgs args)
        {
            _timingEngine.GetMissedLaps();

            return Success(new GetMissedLapsArgs.Response());
        }
    }
}
