/*
 * Answers a competitor status query by asking the timing engine for the status of one race
 * competitor and returning that status's Description() text in the response. Nothing is read from
 * or written to the database. The outer class supplies only the command name, and the Impl class
 * does the work.
 */
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetCompetitorStatus : CommandBase<GetCompetitorStatusArgs, GetCompetitorStatusArgs.Response, GetCompetitorStatusImpl>
    {
        public override string Name => GetCompetitorStatusArgs.Command;
    }

    public class GetCompetitorStatusImpl : CommandImplBase<GetCompetitorStatusArgs, GetCompetitorStatusArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public GetCompetitorStatusImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override GetCompetitorStatusArgs.Response Execute(GetCompetitorStatusArgs args)
        {
            var competitorStatus = _timingEngine.GetCompetitorStatus(args.RaceCompetitorId);

            return Success(new GetCompetitorStatusArgs.Response
                               {
                                   Status = competitorStatus.Description()
                               });
        }
    }
}
