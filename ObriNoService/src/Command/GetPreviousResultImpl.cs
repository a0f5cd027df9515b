/*
 * Finds the latest finished or result-confirmed session that started today or later, optionally
 * limited to one event, and returns its result with session details. Execute builds a single
 * QueryOver that joins Session to Event. It then loads the non-archived karts by transponder and,
 * when the event uses a transponder map, a map from transponder to kart number. These, together
 * with the session's penalties, go to ToConfirmedResultInfo.
 */
using System.Linq;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
    using System;

    using Contracts.Command;
    using Extensions;

    public class GetPreviousResultImpl : CommandImplBase<GetPreviousResultArgs, GetPreviousResultArgs.Response>
	{
        private readonly IReadOnlySession _nhSession;
        public GetPreviousResultImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPreviousResultArgs.Response Execute(GetPreviousResultArgs args)
		{
            // These null locals serve only as aliases for the QueryOver lambdas and are never
            // assigned.
            Session session = null;
            Event evt = null;
            var sessionQuery = _nhSession.QueryOver(() => session).JoinAlias(() => session.Event, () => evt);

            if (args.EventId.HasValue)
            {
                sessionQuery = sessionQuery.Where(() => evt.Id == args.EventId.Value);
            }

            // Sessions are ordered newest RaceStartTime first and the first one is taken.
            // DateTime.Today is midnight, so a session that started on an earlier day is never
            // chosen.
            var lastSession = sessionQuery.Where(x => x.RaceStartTime != null)
                .And(x => x.RaceStartTime >= DateTime.Today).WhereRestrictionOn(x => x.Status).IsIn(new[] { RaceStatus.Finished, RaceStatus.ResultConfirmed })
                .OrderBy(x => x.RaceStartTime).Desc.Take(1).SingleOrDefault();

            if (lastSession == null) throw new NotLoggedException("No sessions found");

            // A lookup is used instead of a dictionary, so several non-archived karts that share a
            // transponder number do not cause an exception.
            var karts = _nhSession.QueryOver<Kart>().Where(k => !k.Archived).List().ToLookup(x => x.TransponderNumber);

            // Grouping by TransponderId and keeping the first kart number stops ToDictionary from
            // throwing on duplicate transponder rows. Without a map, an empty dictionary is
            // passed.
            var dict = lastSession.Event.UseTransponderMap ?
                _nhSession.QueryOver<TransponderMap>().List().ToLookup(x => x.TransponderId).ToDictionary(x => x.Key, x => x.Select(m => m.KartNumber).FirstOrDefault()) :
                new System.Collections.Generic.Dictionary<int, string>();

            // Stored confirmed results are used when any exist; otherwise a temporary result is
            // computed from the session.
            var result = (lastSession.ConfirmedResults.Any()
                    ? lastSession.ConfirmedResults
                    : lastSession.GetTemporaryResult(false, System.Linq.Enumerable.Empty<ConfirmedResult>()).ToList())
                .ToConfirmedResultInfo(lastSession.Penalties.ToLookup(p => p.Competitor.Id).ToDictionary(x => x.Key, x => x.AsEnumerable()), karts, dict,
                    false, lastSession.SplitGridByClass, lastSession.Track.GridType, lastSession.Event.NumberDisplayMode);

			return Success(new GetPreviousResultArgs.Response
			{
			    EventId = lastSession.Event.Id,
			    SessionId = lastSession.Id,
			    SessionName = lastSession.Name,
			    StartTime = lastSession.RaceStartTime,
                MaxPrecision = (int)lastSession.MaxPrecision,
                Result = result
			});
		}

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
