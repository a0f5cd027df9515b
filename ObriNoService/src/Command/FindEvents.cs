/*
 * Finds events whose date range overlaps a requested window and returns them as sorted list
 * entries. FindEvents only binds the command name to FindEventsImpl, whose Execute runs one
 * NHibernate projection query with correlated session subqueries per event, then maps each
 * object[] row into an EventListInfo in memory. Ordering happens after the rows are read, by event
 * date, derived start time, then id.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class FindEvents : CommandBase<FindEventsArgs, FindEventsArgs.Response, FindEventsImpl>
    {
        public override string Name
        {
            get { return FindEventsArgs.Command; }
        }
    }

    public class FindEventsImpl : CommandImplBase<FindEventsArgs, FindEventsArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public FindEventsImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        /// <summary>
        /// StartTime prefers the earliest actual race start, then the earliest scheduled start of a
        /// pending session, then the event date. For example, an event with one finished session
        /// and one not started gives [7]=1 and [8]=1, so IsStarted is true and IsComplete is false.
        /// </summary>
        public override FindEventsArgs.Response Execute(FindEventsArgs args)
        {
            // With no dates given the window runs from today to the start of tomorrow, a one-day
            // window.
            var fromDate = args.FromDate ?? DateTime.Today;
            var toDate = args.ToDate ?? DateTime.Today.AddDays(1);

            Event evt = null;

            // An event is kept when it starts before the window's end and ends on or after its
            // start, so a multi-day event that began earlier still appears. Row layout: [0..4]
            // event columns, [5] earliest scheduled start among not-started sessions, [6] earliest
            // actual start among started sessions, [7] started-session count, [8] count of
            // sessions neither finished nor result-confirmed.
            var events = _nhSession
                .QueryOver<Event>(() => evt)
                .Where(() => evt.Date < toDate &&
                             evt.EndDate >= fromDate &&
                             evt.IsDeleted == false)
                .SelectList(list => list
                    .Select(() => evt.Id)
                    .Select(() => evt.Name)
                    .Select(() => evt.Date)
                    .Select(() => evt.EndDate)
                    .Select(() => evt.EventType)
                    .SelectSubQuery(QueryOver.Of<Session>()
                                        .Where(s => s.Event.Id == evt.Id && s.Status == RaceStatus.NotStarted)
                                        .Select(Projections.Min<Session>(s => s.ScheduledStartTime)))
                    .SelectSubQuery(QueryOver.Of<Session>()
                                        .Where(s => s.Event.Id == evt.Id && s.Status != RaceStatus.NotStarted)
                                        .Select(Projections.Min<Session>(s => s.RaceStartTime)))
                    .SelectSubQuery(
                        QueryOver.Of<Session>()
                            .Where(s => s.Event.Id == evt.Id && s.Status != RaceStatus.NotStarted)
                            .ToRowCountQuery())
                    .SelectSubQuery(
                        QueryOver.Of<Session>()
                            .Where(s => s.Event.Id == evt.Id && s.Status != RaceStatus.Finished && s.Status != RaceStatus.ResultConfirmed)
                            .ToRowCountQuery())
                )
                .List<object[]>()
                .Select(x => new EventListInfo
                                 {
                                     EventId = (int) x[0],
                                     Name = (string) x[1],
                                     EventDate = (DateTime) x[2],
                                     EventEndDate = (DateTime) x[3],
                                     EventType = (EventType) x[4],
                                     StartTime = ((DateTime?) x[6]) ?? ((DateTime?) x[5]) ?? ((DateTime) x[2]),
                                     IsStarted = ((int) x[7]) > 0,
                                     IsComplete = ((int) x[7]) > 0 && ((int) x[8]) == 0
                                 })
                .OrderBy(e => e.EventDate)
                .ThenBy(e => e.StartTime)
                .ThenBy(e => e.EventId)
                .ToArray();

            return Success(new FindEventsArgs.Response
            {
                Events = events
            });
        }

        /// <summary>
        /// The command disposes the session it was given together with itself.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
