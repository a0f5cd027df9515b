/*
 * Deletes a break by id in one transaction, then notifies subscribers with the id of the event the
 * break belonged to.
 */
using System;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using ObriNo.Core;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class DeleteBreak : CommandBase<DeleteBreakArgs, DeleteBreakArgs.Response, DeleteBreakImpl>
    {
        public override string Name => DeleteBreakArgs.Command;
    }

    public class DeleteBreakImpl : CommandImplBase<DeleteBreakArgs, DeleteBreakArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public DeleteBreakImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override DeleteBreakArgs.Response Execute(DeleteBreakArgs args)
        {
            int eventId;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // A missing break throws before anything is deleted.
                var breakEntity = _nhSession.Get<Break>(args.BreakId);
                if (breakEntity == null)
                    throw new Exception($"Break {args.BreakId} not found");

                // The event id is read before the delete because the message sent after the commit
                // still needs it.
                eventId = breakEntity.Event.Id;
                
                _nhSession.Delete(breakEntity);
                
                tx.Commit();
            }
            // Sent only once the commit has succeeded, so a failed delete produces no
            // notification.
            _messenger.Send(new BreakDeleted()
            {
                EventId = eventId,
                BreakId = args.BreakId
            });
            return Success(new DeleteBreakArgs.Response());
        }

        /// <summary>
        /// Disposes of the NHibernate session this handler owns.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
