/*
 * Assigns race numbers to sessions of one event from a list of session id and number pairs, in one
 * transaction, then announces which sessions changed. Ids that do not belong to the event's
 * sessions are ignored rather than rejected, and the message lists only the sessions actually
 * updated.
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

    public class SetRaceNumbers : CommandBase<SetRaceNumbersArgs, SetRaceNumbersArgs.Response, SetRaceNumbersImpl>
    {
        public override string Name => SetRaceNumbersArgs.Command;
    }

    public class SetRaceNumbersImpl : CommandImplBase<SetRaceNumbersArgs, SetRaceNumbersArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;


        public SetRaceNumbersImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }


        public override SetRaceNumbersArgs.Response Execute(SetRaceNumbersArgs args)
        {
            // Serves as a set of changed session ids. The key removes duplicates when a session
            // appears more than once in the request; for example, two entries for session 7 give
            // one id 7, and the later number wins.
            Dictionary<int, bool> updated = new Dictionary<int, bool>();

            using (var tx = _nhSession.BeginTransactionEx())
            {
                Event evt = _nhSession.Get<Event>(args.EventId);

                if (evt == null)
                {
                    throw new Exception($"Event {args.EventId} not found");
                }

                foreach (var rn in args.SessionNumbering)
                {
                    var session = evt.Sessions.FirstOrDefault(x => x.Id == rn.SessionId);

                    if (session != null)
                    {
                        session.RaceNumber = rn.RaceNumber;
                        updated[session.Id] = true;
                    }
                }

                tx.Commit();

                // Sent after the commit, and sent even when no session matched, with an empty id
                // list.
                _messenger.Send(new EventSessionsUpdated
                {
                    EventId = args.EventId,
                    SessionIds = updated.Keys.ToArray()
                });

                return Success(new SetRaceNumbersArgs.Response());
            }
        }


        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
