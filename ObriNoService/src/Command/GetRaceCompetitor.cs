/*
 * Loads one race competitor by id, together with its event competitor and competitor, and returns
 * its flags, transponder, qualification and competitor details. GetRaceCompetitor names the
 * command. GetRaceCompetitorImpl runs the query, looks up the number display mode, and disposes
 * the read-only session.
 */
using ObriNo.Core.Enums;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    using System;
    using System.Linq;
    using Contracts.Command;
    using Extensions;
    using RaceManagement.Core.Extensions;

    public class GetRaceCompetitor : CommandBase<GetRaceCompetitorArgs, GetRaceCompetitorArgs.Response, GetRaceCompetitorImpl>
    {
        public override string Name => GetRaceCompetitorArgs.Command;
    }

    public class GetRaceCompetitorImpl : CommandImplBase<GetRaceCompetitorArgs, GetRaceCompetitorArgs.Response>
	{
        private readonly IReadOnlySession _nhSession;
        public GetRaceCompetitorImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetRaceCompetitorArgs.Response Execute(GetRaceCompetitorArgs args)
		{
            RaceCompetitor raceCompetitor = null;
            EventCompetitor eventCompetitor = null;
            Competitor competitor = null;

            // The left outer joins keep the race competitor row even when its EventCompetitor or
            // Competitor is missing.
            var rc = _nhSession.QueryOver(() => raceCompetitor)
                .JoinAlias(() => raceCompetitor.EventCompetitor, () => eventCompetitor, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .JoinAlias(() => eventCompetitor.Competitor, () => competitor, NHibernate.SqlCommand.JoinType.LeftOuterJoin)
                .Where(() => raceCompetitor.Id == args.RaceCompetitorId).SingleOrDefault();

			// SingleOrDefault gives null for an unknown id, and that case becomes an
			// ArgumentException.
			if (rc == null) throw new ArgumentException($"RaceCompetitor {args.RaceCompetitorId} not found");

			// The mode is looked up by EventCompetitorId and only feeds ToCompetitorInfo below.
			var mode = _nhSession.GetNumberDisplayModeForEventCompetitor(rc.EventCompetitorId);

			// A null Drivers gives an empty TeamDriverName; otherwise the names are joined by
			// commas, so drivers A and B give "A,B".
			return Success(new GetRaceCompetitorArgs.Response
			{
				RaceCompetitorId = rc.Id,
				LapAdjustment = rc.LapAdjustment,
				TempTransponder = (rc.TempTransponder),
				NoChampPoints = rc.IneligibleForChampPoints,
				NoHeatPoints = rc.IneligibleForHeatPoints,
				Competitor = rc.EventCompetitor.ToCompetitorInfo(mode),
				TeamDriverName = string.Join(",", rc.Drivers ?? Enumerable.Empty<string>()),
				Qualification = rc.Qualification
			});
		}

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
