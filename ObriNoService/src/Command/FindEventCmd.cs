/*
 * Loads one event by id and returns it as an EventInfo DTO. Three NHibernate queries are declared
 * as futures, so they go to the database together in one batch when the last one is enumerated.
 * Championships with their race classes, the sessions, and the track with its promoter are loaded
 * alongside the event. Kart classes are loaded once and handed to the DTO conversion.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace ObriNoService.Command
{
    public class FindEvent : CommandBase<FindEventArgs, FindEventArgs.Response, FindEventImpl>
    {
        public override string Name
        {
            get { return FindEventArgs.Command; }
        }
    }

    public class FindEventImpl : CommandImplBase<FindEventArgs, FindEventArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public FindEventImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override FindEventArgs.Response Execute(FindEventArgs args)
        {
            EventInfo @event;

            // One shared predicate keeps all three queries pinned to the same requested event id.
            Expression<Func<Event, bool>> whereEvent = e => e.Id == args.EventId;
            Championship cha = null;
            RaceClass rc = null;

            // Declared with Future and never read directly, so it only rides along in the batch
            // that the last query triggers.
            _nhSession
                .QueryOver<Event>()
                .JoinAlias(e => e.Championships, () => cha)
                .JoinAlias(() => cha.RaceClass, () => rc)
                .Where(whereEvent)
                .Future();

            _nhSession
                .QueryOver<Event>()
                .Fetch(e => e.Sessions).Eager
                .Where(whereEvent)
                .Future();

            // ToList here executes the whole batch. Only this query excludes deleted events, so a
            // deleted or unknown id gives an empty list.
            var events = _nhSession
                .QueryOver<Event>()
                .Fetch(e => e.Track).Eager
                .Fetch(e => e.Promoter).Eager
                .Where(e => e.IsDeleted == false)
                .And(whereEvent)
                .Future()
                .ToList();

            // Prefetch shared data
            var kartClasses = _nhSession.GetKartClasses();

            // FirstOrDefault leaves Event null when nothing matched.
            @event = events.Select(e => e.ToEventInfo(kartClasses)).FirstOrDefault();

            return Success(new FindEventArgs.Response { Event = @event });
        }

        /// <summary>
        /// The command disposes its injected read-only session before the base cleanup, so it owns
        /// that session.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
