/*
 * Picks the event that counts as current. Events whose Date to EndDate range contains today are
 * loaded first, and a single match is returned directly. With several matches, the event owning
 * the session with the latest RaceStartTime wins. Otherwise the event of the earliest session
 * scheduled to start no more than 30 minutes ago is used, and if nothing matches an exception is
 * thrown.
 */
using System;
using System.Linq;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;


namespace ObriNoService.Command
{
    public class GetCurrentEvent : CommandBase<GetCurrentEventArgs, GetCurrentEventArgs.Response, GetCurrentEventImpl>
    {
        public override string Name => GetCurrentEventArgs.Command;
    }

    public class GetCurrentEventImpl : CommandImplBase<GetCurrentEventArgs, GetCurrentEventArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetCurrentEventImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetCurrentEventArgs.Response Execute(GetCurrentEventArgs args)
        {
            using (var tx = _nhSession.BeginTransaction())
            {
                // Both bounds are inclusive against DateTime.Today, so an event whose EndDate is
                // today still matches.
                var events = _nhSession.QueryOver<Event>()
                    .Where(e => e.Date <= DateTime.Today && e.EndDate >= DateTime.Today)
                    .List();
                var kartClasses = _nhSession.GetKartClasses();

                if (events.Count == 1)
                {
                    return Success(new GetCurrentEventArgs.Response()
                    {
                        Event = events.Select(e => e.ToEventInfo(kartClasses)).First()
                    });
                }

                if (events.Count > 1)
                {
                    // Any session with a race start marks its event as running. Ordering
                    // descending and taking one picks the most recently started race across all
                    // candidate events.
                    var exactSession = _nhSession.QueryOver<Session>()
                        .Where(s => s.Event.Id.IsIn(events.Select(e => e.Id).ToArray()))
                        .And(s => s.RaceStartTime != null)
                        .OrderBy(s => s.RaceStartTime)
                        .Desc
                        .Take(1)
                        .SingleOrDefault();
                    if (exactSession != null)
                    {
                        var evt = exactSession.Event;
                        return Success(new GetCurrentEventArgs.Response()
                        {
                            Event = evt.ToEventInfo(kartClasses)
                        });
                    }
                }

                // Not racing, just look for the earliest session scheduled to start from 30 minutes ago onwards
                var startSession = _nhSession.QueryOver<Session>()
                    .Where(s => s.Event.Id.IsIn(events.Select(e => e.Id).ToArray()))
                    .And(s => s.ScheduledStartTime != null)
                    .And(s => s.ScheduledStartTime >= DateTime.Now.AddMinutes(-30))
                    .OrderBy(s => s.ScheduledStartTime)
                    .Asc
                    .Take(1)
                    .SingleOrDefault();
                // Example: at 14:00 the cutoff is 13:30, so among sessions scheduled for 13:20,
                // 13:45 and 15:00, the 13:45 one is chosen. This fallback also runs when no event
                // spans today, or when none of several events has a race start.
                if (startSession != null)
                {
                    var evt = startSession.Event;
                    return Success(new GetCurrentEventArgs.Response()
                    {
                        Event = evt.ToEventInfo(kartClasses)
                    });
                }

                tx.Commit();
            }
            // Reached when the date filter and both session lookups all come up empty.
            throw new Exception("Unable to determine current event");
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
