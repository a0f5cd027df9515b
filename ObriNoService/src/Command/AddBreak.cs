/*
 * Adds a break to an event and pushes back the not-started sessions it overlaps, all in one
 * transaction. AddBreakImpl loads the event, lets it create the break, shifts start times on the
 * break's day, commits, and only then sends BreakAdded with the new id. It also owns and disposes
 * the injected NHibernate session.
 */
using System;
using System.Linq;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class AddBreak : CommandBase<AddBreakArgs, AddBreakArgs.Response, AddBreakImpl>
    {
        public override string Name
        {
            get { return AddBreakArgs.Command; }
        }
    }

    public class AddBreakImpl : CommandImplBase<AddBreakArgs, AddBreakArgs.Response>
    {
        private readonly NHibernate.ISession _nhSession;
        private readonly ObriNo.Core.IMessenger _messenger;

        public AddBreakImpl(NHibernate.ISession nhSession, ObriNo.Core.IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddBreakArgs.Response Execute(AddBreakArgs args)
        {
            int breakId;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var ev = _nhSession.Get<Event>(args.EventId);
                if (ev == null)
                    throw new Exception($"Event {args.EventId} not found");

                var newBreak = ev.AddBreak(args.Name, args.StartTime, args.EndTime);
                // Walking sessions in schedule order, with ties broken by number, makes the first
                // affected session the earliest one, and that session sets the push for the rest.
                var groupedSessions = ev.Sessions.OrderBy(s => s.ScheduledStartTime).ThenBy(s => s.Number).ToList();
                var adjustmentTime = TimeSpan.Zero;
                foreach (var session in groupedSessions)
                {
                    // Started, unscheduled or earlier sessions never move and never set the push.
                    if (session.Status == RaceStatus.NotStarted
                        && session.ScheduledStartTime != null
                        && session.ScheduledStartTime >= newBreak.StartTime)
                    {
                        // This is the first session affected, so we calculate the time push
                        if (adjustmentTime == TimeSpan.Zero
                            && session.ScheduledStartTime.Value.Date == newBreak.StartTime.Date
                            && session.ScheduledStartTime >= newBreak.StartTime
                            && session.ScheduledStartTime < newBreak.EndTime)
                        {
                            // Example: a break from 12:00 to 12:30 with a first session at 12:10
                            // gives a 20 minute push. A first session at or after 12:30 leaves the
                            // push at zero, so nothing moves.
                            adjustmentTime = newBreak.EndTime - session.ScheduledStartTime.Value;
                        }

                        // This session is after the new break so we just push it by the calculated time
                        if (adjustmentTime > TimeSpan.Zero
                            && session.ScheduledStartTime.Value.Date == newBreak.StartTime.Date)
                        {
                            // Later qualifying sessions on the same date move by the same amount,
                            // so 12:40 becomes 13:00; sessions on later dates keep their times.
                            session.ScheduledStartTime = session.ScheduledStartTime + adjustmentTime;
                        }
                    }
                }
                
                transaction.Commit();
                breakId = newBreak.Id;
            }

            // Sent outside the using block, after the commit.
            _messenger.Send(new BreakAdded
            {
                EventId = args.EventId,
                BreakId = breakId
            });

            return Success(new AddBreakArgs.Response {BreakId = breakId});
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
