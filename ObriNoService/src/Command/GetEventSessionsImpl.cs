/*
 * Answers a request for one event's sessions, returning each session's details plus every point
 * scheme, session type and track. Sessions are loaded through batched NHibernate future queries,
 * then combined with their session events, kart classes and the timing engine's current race to
 * build each SessionInfo.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
	public class GetEventSessionsImpl : CommandImplBase<GetEventSessionsArgs, GetEventSessionsArgs.Response>
	{
		private readonly IReadOnlySession _nhSession;
		private readonly ITimingEngine _timingEngine;

		public GetEventSessionsImpl(IReadOnlySession nhSession, ITimingEngine timingEngine)
		{
			_nhSession = nhSession;
			_timingEngine = timingEngine;
		}

		public override GetEventSessionsArgs.Response Execute(GetEventSessionsArgs args)
		{
			int eventId = args.EventId;

			// These three futures are never read directly; they queue eager fetches so each
			// session's competitors, point schemes and groups come back populated instead of
			// loading lazily per session.
			_nhSession.QueryOver<Session>()
				.Fetch(s => s.RaceCompetitors).Eager
				.Where(s => s.Event.Id == eventId).Future();

			_nhSession.QueryOver<Session>()
				.Fetch(s => s.PointSchemes).Eager
				.Where(s => s.Event.Id == eventId).Future();

			_nhSession.QueryOver<Session>()
				.Fetch(s => s.Groups).Eager
				.Where(s => s.Event.Id == eventId).Future();

			SessionInfo[] sessions;
			PointSchemeInfo[] pointSchemes;
			SessionTypeInfo[] sessionTypes;
			TrackInfo[] tracks;

			// Enumerating this future runs it together with the queued queries above in one batch.
			var eventSessions = _nhSession.QueryOver<Session>()
				.Where(s => s.Event.Id == eventId).Future().ToList();

			var eventSessionsIds = eventSessions.Select(x => x.Id).ToArray();

			var events = _nhSession.QueryOver<SessionEvent>()
				.WhereRestrictionOn(se => se.Session)
				.IsIn(eventSessionsIds)
				.List();

			var kartClasses = _nhSession.GetKartClasses();

			// Falls back to 0 when the timing engine holds no race; ToSessionInfo gets true only
			// for the session whose id matches.
			int currentSessionId = _timingEngine.Race == null ? 0 : _timingEngine.Race.Id;

			sessions = eventSessions.Select(s => s.ToSessionInfo(
					events.Where(e => e.Session == s),
					s.Id == currentSessionId,
					kartClasses,
					_nhSession.HasPitStops(s.Id))).ToArray();

			// Not filtered by event: every point scheme, session type and track is returned as
			// lookup data.
			pointSchemes = _nhSession.QueryOver<PointsSchemeBase>().List().Select(ps => new PointSchemeInfo
			{
				PointSchemeId = ps.Id,
				PointSchemeName = ps.Name
			}).ToArray();

			sessionTypes = _nhSession.QueryOver<SessionTypeBase>().List().Select(t => new SessionTypeInfo
			{
				SessionTypeId = t.Id,
				SessionTypeName = t.Name,
				Code = t.Code
			}).ToArray();

			tracks = _nhSession.QueryOver<Track>().List().Select(t => t.ToTrackInfo()).ToArray();

			return Success(new GetEventSessionsArgs.Response
			{
				Sessions = sessions,
				PointSchemes = pointSchemes,
				SessionTypes = sessionTypes,
				Tracks = tracks
			});
		}

		/// <summary>
		/// Disposes the injected read session along with the base, so that session must not be
		/// reused afterwards.
		/// </summary>
		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
