/*
 * Sets the scheduled start times for sessions of one event, then renumbers every session of the
 * event in start-time order and, when asked, resets race numbers. All changes are committed in one
 * transaction before two messages go out: one listing the sessions touched and one announcing the
 * schedule change.
 */
namespace ObriNoService.Command
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ObriNo.Core;
    using ObriNo.Core.Extensions;
    using ObriNo.Core.Model;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Notification;
    using NHibernate;
    using RaceManagement.Core.Extensions;
    using RaceManagement.Core.Messages;
    using RaceManagement.Core.Model;

    public class SetSessionStartTimes : CommandBase<SetSessionStartTimesArgs, SetSessionStartTimesArgs.Response, SetSessionStartTimesImpl>
    {
        public override string Name => SetSessionStartTimesArgs.Command;
    }

    public class SetSessionStartTimesImpl : CommandImplBase<SetSessionStartTimesArgs, SetSessionStartTimesArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;


        public SetSessionStartTimesImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }


        public override SetSessionStartTimesArgs.Response Execute(SetSessionStartTimesArgs args)
        {
            Dictionary<int, bool> updated = new Dictionary<int, bool>();

            bool eventScheduleChanged;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                Event evt = _nhSession.Get<Event>(args.EventId);

                if (evt == null)
                {
                    throw new Exception($"Event {args.EventId} not found");
                }

                foreach (var st in args.StartTimes)
                {
                    var session = evt.Sessions.FirstOrDefault(x => x.Id == st.SessionId);

                    if (session != null)
                    {
                        session.ScheduledStartTime = st.StartTime;
                        updated[session.Id] = true;
                    }
                }

                // Numbering restarts at 1 on each call. For example, sessions starting at 09:00,
                // 10:30 and 12:00 get Number 1, 2 and 3, even if only one start time was sent.
                int prevNumber = 1;
                int prevRaceNumber = 1;
                foreach (var s in evt.Sessions.OrderBy(s => s.ScheduledStartTime))
                {
                    s.Number = prevNumber++;

                    if (args.ResetRaceNumbers)
                    {
                        // Only races take race numbers, plus qualifying sessions when the
                        // promoter's RaceNumebrsForQual flag is set. For example, qualifying,
                        // race, race become 1, 2, 3 with the flag; without it the races get 1 and
                        // 2, and the qualifying session keeps its old number.
                        if (s.SessionType.IsRace || (s.Event.Promoter.RaceNumebrsForQual && s.SessionType.Id == SessionTypeEnum.Qualifying))
                        {
                            s.RaceNumber = prevRaceNumber++;
                        }
                    }

                    // Every session in the event is reported, because renumbering may have changed
                    // any of them.
                    updated[s.Id] = true;
                }

                // Computed before the commit, while inside the transaction; it is true when any
                // group's race class has IsOwnerDriver set to true.
                eventScheduleChanged = evt.Groups.Any(g => g.RaceClass.IsOwnerDriver.IsTrue());

                tx.Commit();
            }

            _messenger.Send(
                new EventSessionsUpdated
                {
                    EventId = args.EventId,
                    SessionIds = updated.Keys.ToArray()
                });

            _messenger.Send(
                new EventScheduleChanged
                {
                    EventId = args.EventId,
                    Provisional = eventScheduleChanged
                });

            return Success(new SetSessionStartTimesArgs.Response
            {
            });
        }


        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
