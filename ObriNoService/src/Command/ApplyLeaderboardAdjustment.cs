/*
 * Sets the points adjustment of one event competitor and tells listeners the event's leaderboard
 * changed. The entry is loaded and updated in a transaction, and LeaderboardUpdated is sent only
 * after the commit, using the event id from the request rather than from the entry.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class ApplyLeaderboardAdjustment : CommandBase<ApplyLeaderboardAdjustmentArgs, ApplyLeaderboardAdjustmentArgs.Response, ApplyLeaderboardAdjustmentImpl>
    {
        public override string Name
        {
            get { return ApplyLeaderboardAdjustmentArgs.Command; }
        }
    }

    public class ApplyLeaderboardAdjustmentImpl : CommandImplBase<ApplyLeaderboardAdjustmentArgs, ApplyLeaderboardAdjustmentArgs.Response>
    {
        private readonly NHibernate.ISession _nhSession;
        private readonly ObriNo.Core.IMessenger _messenger;

        public ApplyLeaderboardAdjustmentImpl(NHibernate.ISession nhSession, ObriNo.Core.IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override ApplyLeaderboardAdjustmentArgs.Response Execute(ApplyLeaderboardAdjustmentArgs args)
        {
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var entry = _nhSession.Get<EventCompetitor>(args.EventCompetitorId);
                if (entry == null)
                    throw new Exception($"EventCompetitor {args.EventCompetitorId} not found");

                // The value replaces any earlier adjustment rather than adding to it; a missing
                // entry throws before anything is written.
                entry.PointsAdjustment = args.Adjustment;
                transaction.Commit();
            }

            _messenger.Send(new LeaderboardUpdated
            {
                EventId = args.EventId,
            });

            // Success wraps the empty response.
            return Success(new ApplyLeaderboardAdjustmentArgs.Response());
        }
    }
}
