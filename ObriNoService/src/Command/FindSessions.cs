/*
 * Lists the sessions of non-deleted events that fall in a date range. Each session is turned into
 * a summary with its session events, kart classes, pit-stop flag and whether it is the session the
 * timing engine has loaded. Event ids are found first, then their sessions, then the session
 * events of all of those sessions in one query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using RaceManagement.Core.Extensions;

namespace ObriNoService.Command
{
    public class FindSessions : CommandBase<FindSessionsArgs, FindSessionsArgs.Response, FindSessionsImpl>
    {
        public override string Name => FindSessionsArgs.Command;
    }   
    public class FindSessionsImpl : CommandImplBase<FindSessionsArgs, FindSessionsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public FindSessionsImpl( IReadOnlySession nhSession, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
        }

        public override FindSessionsArgs.Response Execute(FindSessionsArgs args)
        {
            // An event matches if its start date is in the range, or if it starts by ToDate and
            // ends on or after FromDate. For example, an event running from the 1st to the 5th
            // matches a range from the 3rd to the 4th.
            var eventsInDateRange = _nhSession.Query<Event>().Where(e => !e.IsDeleted && (
                                                                             ( e.Date >= args.FromDate &&
                                                                              e.Date <= args.ToDate ) || 
                                                                             ( e.Date <= args.ToDate && 
                                                                               e.EndDate >= args.FromDate ) )).Select( e=>e.Id ).ToList();

            // Single-day events (Date equals EndDate) return all their sessions; multi-day events
            // return only sessions scheduled inside the range.
            var sessions = _nhSession.Query<Session>().Where( se=> eventsInDateRange.Contains( se.Event.Id ) 
                                                                   && (se.Event.Date == se.Event.EndDate || 
                                                                       se.ScheduledStartTime >= args.FromDate && se.ScheduledStartTime <= args.ToDate ) ).ToList();
            
            var sessionIds = sessions.Select(x => x.Id).ToArray();
            var events = _nhSession.QueryOver<SessionEvent>().WhereRestrictionOn(se => se.Session).IsIn(sessionIds).List();

            // Session ids are compared with 0 when no race is loaded, so no session is marked
            // current.
            var currentSessionId = _timingEngine.Race == null ? 0 : _timingEngine.Race.Id;
            var kartClasses = _nhSession.GetKartClasses();

            // Session events are loaded once and then filtered in memory for each session, but
            // HasPitStops runs once per session.
            var result = sessions.Select(s => s.ToSessionInfo( events.Where( e=> e.Session == s ), s.Id == currentSessionId, kartClasses, 
                                                                            _nhSession.HasPitStops( s.Id ) )).ToArray();
            return Success(new FindSessionsArgs.Response
            {
                Sessions = result
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }

    }
}
