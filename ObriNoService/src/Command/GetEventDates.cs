/*
 * Returns the dates on which non-deleted events fall, one entry per date, by grouping events on
 * their Date in a read-only session.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetEventDates : CommandBase<GetEventDatesArgs, GetEventDatesArgs.Response, GetEventDatesImpl>
    {
        public override string Name
        {
            get { return GetEventDatesArgs.Command; }
        }
    }

    public class GetEventDatesImpl : CommandImplBase<GetEventDatesArgs, GetEventDatesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetEventDatesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetEventDatesArgs.Response Execute(GetEventDatesArgs args)
        {
            // The grouped projection gives one object[] row per date, holding the date and its
            // event count. Only the first element is kept, so the count is dropped. For example,
            // three events on one day and one event on another give two dates.
            var eventDates = _nhSession
                .QueryOver<Event>()
                .Where(d => d.IsDeleted == false)
                .SelectList(list => list
                    .SelectGroup(e => e.Date)
                    .SelectCount(e => e.Date)
                )
                .List<object[]>()
                .Select(x => (System.DateTime)x[0])
                .ToArray();

            return Success(new GetEventDatesArgs.Response
            {
                EventDates = eventDates
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
