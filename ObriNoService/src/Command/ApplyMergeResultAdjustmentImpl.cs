/*
 * Writes manual point adjustments and a comment onto one merge result inside a single NHibernate
 * transaction, then announces the change. Execute first checks that the merge exists and that the
 * result belongs to the given event competitor, so a missing or mismatched record throws before
 * anything is written or committed. The notification goes out only after the transaction block has
 * ended, and it says whether the merge has a championship round.
 */
using ObriNoService.Contracts.Command;
using NHibernate;
using System;
using RaceManagement.Core.Model;
using RaceManagement.Core.Extensions;
using ObriNo.Core;
using ObriNoService.Contracts.Notification;

namespace ObriNoService.Command
{
    public class ApplyMergeResultAdjustmentImpl: 
        CommandImplBase<ApplyMergeResultAdjustmentArgs, ApplyMergeResultAdjustmentArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public ApplyMergeResultAdjustmentImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override ApplyMergeResultAdjustmentArgs.Response Execute(ApplyMergeResultAdjustmentArgs args)
        {
            // Set inside the transaction but read after it, so the notification can report the
            // championship-round state without reopening the session.
            var isChampRound = false;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var merge = _nhSession.Get<Merge>(args.MergeId);
                if (merge == null)
                {
                    throw new Exception($"Merge {args.MergeId} not found");
                }

                isChampRound = merge.ChampRound != null;

                var mergeResult = _nhSession.Get<MergeResult>(args.MergeResultId);
                // A result that exists but belongs to a different event competitor is rejected
                // exactly like a missing one.
                if (mergeResult == null || mergeResult.EventCompetitorId != args.EventCompetitorId)
                {
                    throw new Exception($"MergeResult {args.MergeResultId} not found for event competitor {args.EventCompetitorId}");
                }

                mergeResult.AdjustedChampPoints = args.AdjustedChampPoints;
                // The args value AdjustedPoints is stored as the heat points adjustment.
                mergeResult.AdjustedHeatPoints = args.AdjustedPoints;
                mergeResult.Comment = args.Comment;

                transaction.Commit();
            }

            _messenger.Send(new MergeResultChanged
            {
                EventId = args.EventId,
                MergeId = args.MergeId,
                IsChampRound = isChampRound
            });

            return Success(new ApplyMergeResultAdjustmentArgs.Response());
        }

        /// <summary>
        /// The injected session is disposed here along with the command.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
