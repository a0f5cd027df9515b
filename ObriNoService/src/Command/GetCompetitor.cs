/*
 * Loads one event competitor and returns its info. The info uses the event's number display mode
 * and whether the underlying competitor can be deleted.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using ObriNoService.Queries;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    public class GetCompetitor : CommandBase<GetCompetitorArgs, GetCompetitorArgs.Response, GetCompetitorImpl>
    {
        public override string Name => GetCompetitorArgs.Command;
    }

    public class GetCompetitorImpl: CommandImplBase<GetCompetitorArgs, GetCompetitorArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetCompetitorImpl( IReadOnlySession nhSession )
        {
            _nhSession = nhSession;
        }

        public override GetCompetitorArgs.Response Execute(GetCompetitorArgs args)
        {
            var evComp = _nhSession.Get<EventCompetitor>(args.EventCompetitorId);
            if (evComp == null)
            {                
                // A missing event competitor throws rather than returning an unsuccessful
                // response.
                throw new ArgumentException($"EventCompetitor {args.EventCompetitorId} not found");
            }
            var numberDisplayMode = _nhSession.GetNumberDisplayModeForEventCompetitor( args.EventCompetitorId );
            var competitor = evComp.ToEventCompetitorInfo(numberDisplayMode);
            // The delete check uses the underlying Competitor id, not the event competitor id.
            competitor.CanDelete = CompetitorQueries.CanDelete(_nhSession, evComp.Competitor.Id);

            return Success(new GetCompetitorArgs.Response
            {
                Competitor = competitor
            });
        }
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

    }
}
