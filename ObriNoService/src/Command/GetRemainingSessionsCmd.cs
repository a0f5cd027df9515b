/*
 * Lists an event's sessions that have not finished and converts each one to a SessionInfo DTO.
 * Sessions whose status is NotStarted or InProgress are read first. Their session events are then
 * loaded in a single IsIn query. Kart classes and the set of sessions with stops are also fetched
 * once. Each session is then matched in memory with its events, a flag for whether it is the race
 * running in the timing engine, and whether it has stops.
 */
using System.Linq;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetRemainingSessions : CommandBase<RemainingSessionsArgs, RemainingSessionsArgs.Response, GetRemainingSessionsImpl>
    {
        public override string Name
        {
            get { return RemainingSessionsArgs.Command; }
        }
    }

    public class GetRemainingSessionsImpl : CommandImplBase<RemainingSessionsArgs, RemainingSessionsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public GetRemainingSessionsImpl(IReadOnlySession nhSession, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
        }

        public override RemainingSessionsArgs.Response Execute(RemainingSessionsArgs args)
        {
            var evId = args.EventId;

            // The two Where calls combine as AND, so a session must belong to the event and be in
            // one of the two open statuses.
            var sessions = _nhSession
                .QueryOver<Session>()
                .Where(s => s.Event.Id == evId)
                .Where(s => s.Status == RaceStatus.NotStarted || s.Status == RaceStatus.InProgress)
                .List();

            var ids = sessions.Select(x => x.Id).ToArray();
            // Batch load all session events
            var events = _nhSession
                .QueryOver<SessionEvent>()
                .WhereRestrictionOn(se => se.Session).IsIn(ids)
                .List();

            // Pre-fetch shared data (avoid N+1 queries)
            var kartClasses = _nhSession.GetKartClasses();
            var sessionsWithStops = _nhSession.GetSessionsWithStops(sessions.Select(x => x.Id));
            // With no race loaded in the engine this is 0, so a session is marked current only
            // when its id equals the running race's id.
            var currentSessionId = _timingEngine.Race == null ? 0 : _timingEngine.Race.Id;

            // Events are filtered per session in memory by entity reference, which within one
            // NHibernate session is one instance per id. For example, 3 sessions and 30 events
            // give 90 comparisons and no extra queries.
            var remainingSessions = sessions
                .Select(s => s.ToSessionInfo(
                    events.Where(e => e.Session == s),
                    s.Id == currentSessionId,
                    kartClasses,
                    sessionsWithStops.Contains(s.Id)))
                .ToArray();

            return Success(new RemainingSessionsArgs.Response()
            {
                Sessions = remainingSessions
            });
        }

        /// <summary>
        /// Disposes the read-only session this command was given before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
