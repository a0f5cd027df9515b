/*
 * Updates the durations of sessions of one event from strings in the request, parsing each with
 * SessionDuration.TryParse, inside one transaction, then broadcasts the ids of the sessions
 * touched. Request entries whose session is not in the event are skipped.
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

    public class SetSessionDurations : CommandBase<SetSessionDurationsArgs, SetSessionDurationsArgs.Response, SetSessionDurationsImpl>
    {
        public override string Name => SetSessionDurationsArgs.Command;
    }

    public class SetSessionDurationsImpl : CommandImplBase<SetSessionDurationsArgs, SetSessionDurationsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;


        public SetSessionDurationsImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }


        public override SetSessionDurationsArgs.Response Execute(SetSessionDurationsArgs args)
        {
            // Keys record each session id once, however many times it appears in the request.
            Dictionary<int, bool> updated = new Dictionary<int, bool>();

            using (var tx = _nhSession.BeginTransactionEx())
            {
                Event evt = _nhSession.Get<Event>(args.EventId);

                if (evt == null)
                {
                    throw new Exception($"Event {args.EventId} not found");
                }

                foreach (var sd in args.Durations)
                {
                    var session = evt.Sessions.FirstOrDefault(x => x.Id == sd.SessionId);

                    if (session != null)
                    {
                        // A duration that fails to parse leaves the session's stored duration
                        // untouched, and no error is raised.
                        if (SessionDuration.TryParse(sd.Duration, out var sessionDuration))
                        {
                            session.Duration = sessionDuration;
                        }

                        // The session is recorded as updated even if its duration did not parse,
                        // so the message can list sessions whose duration did not change.
                        updated[session.Id] = true;
                    }
                }

                tx.Commit();

                // Sent after the commit, so listeners that reload the event see the new durations.
                _messenger.Send(new EventSessionsUpdated
                {
                    EventId = args.EventId,
                    SessionIds = updated.Keys.ToArray()
                });

                return Success(new SetSessionDurationsArgs.Response());
            }
        }


        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
