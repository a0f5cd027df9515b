/*
 * Deletes a merge that is not yet complete and notifies every event it covered. A missing merge or
 * a complete merge throws, which the command base turns into an error response.
 */
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Extensions;
using System.Linq;

namespace ObriNoService.Command
{
    public class DeleteMergeImpl : CommandImplBase<DeleteMergeArgs, DeleteMergeArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public DeleteMergeImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override DeleteMergeArgs.Response Execute(DeleteMergeArgs args)
        {
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var merge = _nhSession.Get<RaceManagement.Core.Model.Merge>(args.MergeId);

                if (merge == null)
                {
                    throw new System.Exception($"Merge {args.MergeId} not found");
                }

                if (merge.Status == ObriNo.Core.Enums.MergeStatus.Complete)
                {
                    throw new System.Exception("Cannot delete a merge that has been confirmed");
                }

                // The event ids are read before the delete, so they remain available for the
                // notifications after the entity is removed.
                var eventIds = merge.Events.Select(e => e.Id).ToArray();

                _nhSession.Delete(merge);
                transaction.Commit();

                // One MergeDeleted message per event, sent after the commit while the transaction
                // block is still open.
                foreach (var eventId in eventIds)
                {
                    _messenger.Send(new MergeDeleted
                    {
                        EventId = eventId,
                        MergeId = args.MergeId
                    });
                }
            }

            return Success(new DeleteMergeArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
