/*
 * Builds a championship's competitor list with each competitor's event attendance and per-round
 * scores. It first finds the events that hold started championship-round sessions with this
 * championship's competitors. It then pulls one row per event competitor, with a count of started
 * runs, and groups those rows by competitor. These counts are joined with the championship table
 * scores, karts are dropped, and the same events are returned with their id, name and date.
 */
using System;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command
{
	public class GetChampionshipCompetitorsImpl : CommandImplBase<GetChampionshipCompetitorsArgs, GetChampionshipCompetitorsArgs.Response>
	{
		private readonly IReadOnlySession _nhSession;

		public GetChampionshipCompetitorsImpl(IReadOnlySession nhSession)
		{
			_nhSession = nhSession;
		}

		public override GetChampionshipCompetitorsArgs.Response Execute(GetChampionshipCompetitorsArgs args)
		{
			Championship champ = _nhSession.Get<Championship>(args.ChampionshipId);
			// An unknown championship id fails the command instead of returning an empty list.
			if (champ == null) throw new Exception($"Championship {args.ChampionshipId} not found");

			Event evt = null;
			EventCompetitor ec = null;
			Competitor comp = null;
			Session ses = null;
			// Only started sessions count, only if they belong to a round, include a non-removed
			// competitor from this championship, and sit in an event that is not deleted.
			var eventIds = _nhSession.Query<Session>()
				.Where(s => s.ChampRound != null && s.Status != RaceStatus.NotStarted && s.RaceCompetitors.Any(rc => !rc.Removed && rc.EventCompetitor.Competitor.Championship == champ) && !s.Event.IsDeleted)
				.Select(s => s.Event.Id).Distinct().ToList();
			// For each event competitor in those events, the subquery counts its non-removed race
			// entries in started sessions that have a run start time.
			var sessionResults = _nhSession.QueryOver(() => evt)
				.JoinAlias(() => evt.EventCompetitors, () => ec).JoinAlias(() => ec.Competitor, () => comp)
				.WhereRestrictionOn(() => evt.Id).IsIn(eventIds)
				.SelectList(list => list.Select(() => evt.Id).Select(() => evt.Name).Select(() => evt.Date).Select(() => comp.Id)
					.SelectSubQuery(QueryOver.Of<RaceCompetitor>()
						.JoinAlias(rc => rc.Session, () => ses)
						.Where(rc => rc.EventCompetitor.Id == ec.Id && rc.Removed == false && ses.Status != RaceStatus.NotStarted)
						.AndRestrictionOn(rc => rc.RunStartTime)
						.IsNotNull().ToRowCountQuery()
					))
				.List<object[]>();

			// Build lookup: competitor -> list of event session counts
			// Row format: [evt.Id, evt.Name, evt.Date, comp.Id, sessionCount]
			var competitorLookup = sessionResults
				.ToLookup(x => x[3])  // lookup by competitor ID
				.ToDictionary(x => x.Key, x => x.Where(d => (int)d[4] > 0).ToList());

			// Get the championship table scores
			var table = _nhSession.QueryOver<ChampionshipTable>().Where(t => t.Championship.Id == args.ChampionshipId).List().FirstOrDefault();

			var competitors = champ.Competitors
				.Select(c => {
					// A competitor with no rows, or only zero counts, gets an empty attendance
					// array.
					var scores = competitorLookup.TryGetValue(c.Id, out var v) ? v : new System.Collections.Generic.List<object[]>();
					var attendance = scores.Select(x => new EventAttendanceInfo { EventId = (int)x[0], SessionCount = (int)x[4] }).Where(x => x.SessionCount > 0).ToArray();
					// cScore is null when no table exists or the competitor has no score row, and
					// ChampScores is then empty.
					var cScore = table == null ? null : table.Scores.FirstOrDefault(sc => sc.Competitor.Id == c.Id);
					return (c, attendance, cScore);
				})
				.Where(x => x.c.IsKart.IsFalse())
				.Select(cc => new ChampionshipCompetitorInfo
				{
					ChampionshipId = champ.Id,
					CompetitorId = cc.c.Id,
					Name = cc.c.Name,
					Number = cc.c.Number,
					SubClass = cc.c.SubClass,
					ExternalId = cc.c.ExternalId,
					LicenseNumber = cc.c.LicenseNumber,
					Attendance = cc.attendance,
					ChampScores = cc.cScore == null ? Array.Empty<double?>() :
						cc.cScore.Scores.ToLookup(s => s.RoundNumber).OrderBy(x => x.Key).Select(x =>
						{
							// Scores are grouped by round and ordered by round number. A round
							// with no valued score gives null; otherwise its valued scores are
							// summed. For example, round 1 {5, null, 3} and round 2 {null} give
							// [8, null].
							if (x.Any(v => v.Score(champ.MembersOnly).HasValue) == false) return null;
							return (double?)x.Where(v => v.Score(champ.MembersOnly).HasValue).Sum(v => v.Score(champ.MembersOnly).Value);

						}).ToArray()
				})
				.ToArray();

			// A lightweight query to get event info for all events
			ChampionshipEventInfo dto = null;
			// AliasToBean fills ChampionshipEventInfo by matching each alias to a property name,
			// so the aliases must keep those names.
			var ce = _nhSession.QueryOver<Event>().WhereRestrictionOn(e => e.Id).IsIn(eventIds).SelectList(list => list
				.Select(e => e.Id).WithAlias(() => dto.EventId)
				.Select(e => e.Name).WithAlias(() => dto.EventName)
				.Select(e => e.Date).WithAlias(() => dto.EventDate)
				).TransformUsing(NHibernate.Transform.Transformers.AliasToBean<ChampionshipEventInfo>()).List<ChampionshipEventInfo>().ToArray();

			return Success(new GetChampionshipCompetitorsArgs.Response
			{
				Competitors = competitors,
				Events = ce
			});
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
