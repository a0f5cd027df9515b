/*
 * Builds the full view of one session. It first queues several NHibernate future queries for the
 * same session id, so that competitors, groups, point schemes, event championships, track and
 * promoter load in one batch. It then maps the session and its timing events into a SessionInfo,
 * and asks the timing engine whether this session is the race now running. If no session has the
 * id it throws ArgumentException; the read-only session is disposed with the command.
 */
using System;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetSessionImpl : CommandImplBase<GetSessionArgs, GetSessionArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public GetSessionImpl(IReadOnlySession nhSession, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
        }

        public override GetSessionArgs.Response Execute(GetSessionArgs args)
        {
            // The converted id is used only in the not-found message.
            var ideally = Convert.ToInt32(args.SessionId);

            // Unroll this NH query so we can eager load a bunch of stuff
            var events = _nhSession.QueryOver<SessionEvent>()
                .Where(e => e.Session.Id == args.SessionId)
                .Future();
            RaceCompetitor rc = null;
            EventCompetitor ec = null;
            Competitor c = null;
            // This result is discarded, as are those of the next three futures. They run only so
            // NHibernate loads RaceCompetitors with their EventCompetitor and Competitor, Groups,
            // PointSchemes, and the event's championships with race classes. Those associations
            // are then already in the session when sess is mapped.
            _nhSession.QueryOver<Session>()
                .JoinAlias(s => s.RaceCompetitors, () => rc)
                .JoinAlias(() => rc.EventCompetitor, () => ec)
                .JoinAlias(() => ec.Competitor, () => c)
                .Where(s => s.Id == args.SessionId)
                .Future();

            _nhSession.QueryOver<Session>()
                .Fetch(s => s.Groups)
                .Eager
                .Where(s => s.Id == args.SessionId)
                .Future();

            _nhSession.QueryOver<Session>()
                .Fetch(s => s.PointSchemes)
                .Eager
                .Where(s => s.Id == args.SessionId)
                .Future();

            // evtAlias is shared by two queries; in each QueryOver it serves only as an alias
            // expression, never as a value.
            Event evtAlias = null;

            Promoter pAlias = null;
            ChampionshipInfo cAlias = null;
            RaceClass cls = null;
            _nhSession.QueryOver<Session>()
                .JoinAlias(s => s.Event, () => evtAlias)
                .JoinAlias(() => evtAlias.Championships, () => cAlias)
                .JoinAlias(() => cAlias.RaceClass, () => cls)
                .Where(s => s.Id == args.SessionId)
                .Future();

            // Declared after every other future, so all of them are queued before .Value triggers
            // the batch. FutureValue gives null when no session matches the id.
            var sess = _nhSession.QueryOver<Session>()
                .JoinAlias(s => s.Event, () => evtAlias)
                .JoinAlias(() => evtAlias.Promoter, () => pAlias)
                .Fetch(s => s.Track)
                .Eager
                .Fetch(s => s.Event.Promoter)
                .Eager
                .Where(s => s.Id == args.SessionId)
                .FutureValue().Value;

            if (sess == null)
            {
                throw new ArgumentException($"Session {ideally} not found");
            }

            // events ran in the same batch, so ToList only reads rows already fetched.
            var sessionEvents = events.ToList();

            var kartClasses = _nhSession.GetKartClasses();

            // True only while the timing engine has a race loaded whose Id equals this session's
            // Id.
            var isRunningRace =
                _timingEngine.Race != null &&
                _timingEngine.Race.Id == sess.Id;
            
            var sessionInfo = sess.ToSessionInfo(sessionEvents, isRunningRace, kartClasses,
                _nhSession.HasPitStops(sess.Id));

            // IsMultiDayEvent is true only when EndDate is later than Date, as for an event ending
            // the day after it starts; an EndDate not after Date gives false.
            var eventStartDate = sess.Event.Date;
            var eventEndDate = sess.Event.EndDate;

            return Success(new GetSessionArgs.Response
            {
                Session = sessionInfo,
                IsMultiDayEvent = eventEndDate > eventStartDate,
                EventStartDate = eventStartDate,
                EventEndDate = eventEndDate
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
