/*
 * Changes the intermediate result interval of one session, then broadcasts SessionUpdated and
 * SessionChanged. The session is fetched by id inside a transaction. A missing id throws before
 * anything is changed or sent. The owning event's id is read while the entity is loaded, so the
 * first message can carry it after the transaction ends.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Data;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class UpdateAutoPrintSettings : CommandBase<
            UpdateAutoPrintSettingsArgs,
            UpdateAutoPrintSettingsArgs.Response,
            UpdateAutoPrintSettingsImpl>
    {
        public override string Name => UpdateAutoPrintSettingsArgs.Command;
    }

    public class UpdateAutoPrintSettingsImpl :
        CommandImplBase<UpdateAutoPrintSettingsArgs, UpdateAutoPrintSettingsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateAutoPrintSettingsImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateAutoPrintSettingsArgs.Response Execute(UpdateAutoPrintSettingsArgs args)
        {
            int eventId;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var ses = _nhSession.Get<Session>(args.SessionId);
                if (ses is null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                eventId = ses.Event.Id;

                // No explicit Save is made. The loaded session entity is tracked by NHibernate,
                // and the new value is written when the transaction commits.
                ses.IntermediateResultInterval = args.AutoPrintInterval;

                tx.Commit();
            }
            
            // Both notifications are sent only after a successful commit. SessionUpdated also
            // carries the event id, while SessionChanged names only the session.
            _messenger.Send(new SessionUpdated
            {
                SessionId = args.SessionId,
                EventId = eventId,
            });
            
            _messenger.Send(new SessionChanged
            {
                SessionId = args.SessionId,
            });

            return Success(new UpdateAutoPrintSettingsArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
