/*
 * Finds the next session to run among events that are not deleted and whose date range includes
 * today, and returns its id, name, track grid type and grid competitors. Candidate sessions come
 * back sorted by scheduled start, then number. The latest session that has started sets a lower
 * bound on start time, and the first not-started session at or after it is chosen. If none
 * qualifies, the response carries the zero and empty defaults set at the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetNextRaceGrid : CommandBase<GetNextRaceGridArgs, GetNextRaceGridArgs.Response, GetNextRaceGridImpl>
    {
        public override string Name => GetNextRaceGridArgs.Command;
   }


    public class GetNextRaceGridImpl : CommandImplBase<GetNextRaceGridArgs, GetNextRaceGridArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetNextRaceGridImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetNextRaceGridArgs.Response Execute(GetNextRaceGridArgs args)
        {
            // These defaults are returned unchanged when no session qualifies.
            int eventId = 0;
            int sessionId = 0;
            string sessionName = "";
            string gridType = "";
            Contracts.Dto.SessionCompetitorInfo[] sessionCompetitors = new Contracts.Dto.SessionCompetitorInfo[0];


            Event evt = null;
            Session ses = null;

            var query = _nhSession.QueryOver(() => ses)
                .JoinAlias(() => ses.Event, () => evt);

            // Without an EventId, sessions from every event running today are mixed together, so
            // the chosen session may belong to any of them.
            if (args.EventId.HasValue)
            {
                query = query.Where(() => evt.Id == args.EventId.Value);
            }

            var sessions = query
                .Where(() => evt.IsDeleted == false)
                .Where(e => evt.Date <= DateTime.Today && evt.EndDate >= DateTime.Today)
                .OrderBy(() => ses.ScheduledStartTime).Asc
                .ThenBy(() => ses.Number).Asc
                .List();

            // The latest session that has left NotStarted status marks how far the meeting has got.
            var lastRunSession = sessions.Where(s => s.Status != RaceStatus.NotStarted)
                .OrderByDescending(s=>s.ScheduledStartTime)
                .ThenByDescending(s=>s.Number).FirstOrDefault();

            // Example: sessions at 9:00 NotStarted, 10:00 Finished and 11:00 NotStarted give a
            // bound of 10:00, so 9:00 is skipped and 11:00 is chosen. With no started session, or
            // one without a start time, any not-started session qualifies.
            Func<Session, bool> whereClause = lastRunSession?.ScheduledStartTime == null
                ? s => true
                : s => s.ScheduledStartTime >= lastRunSession?.ScheduledStartTime;

            // FirstOrDefault keeps the query order, so ties on start time go to the lowest session
            // number; a session with no start time fails the >= test whenever a bound applies.
            var session = sessions.Where(s => s.Status == RaceStatus.NotStarted).FirstOrDefault(whereClause);

            if (session != null)
            {
                eventId = session.Event.Id;
                sessionId = session.Id;
                sessionName = session.Name;
                gridType = session.Track.GridType;
                sessionCompetitors = session.GridCompetitors
                    .ToCompetitorInfos(session.Event.NumberDisplayMode, true, session.Event.CompetitorType).ToArray();
            }

            return Success(new GetNextRaceGridArgs.Response
            {
                EventId = eventId,
                SessionId = sessionId,
                SessionName = sessionName,
                GridType = gridType,
                SessionCompetitors = sessionCompetitors
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
