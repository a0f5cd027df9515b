/*
 * Moves one active race competitor to a new grid slot, before or after a target competitor, and
 * renumbers the rest of the session's active grid around it. All loads and changes happen in one
 * NHibernate transaction. The two grid-change notifications are built from the updated entities
 * before commit and sent only after the commit succeeds. A missing session, mover or target throws
 * before anything is committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class UpdateGridPositionImpl : CommandImplBase<UpdateGridPositionArgs, UpdateGridPositionArgs.Response>
    {
        /// <summary>
        /// Owned by this command and disposed in Dispose, so an instance must not be reused after
        /// disposal.
        /// </summary>
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateGridPositionImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateGridPositionArgs.Response Execute(UpdateGridPositionArgs args)
        {
            SessionGridChanged notification;
            RaceGridChanged notification2;

            // Every throw below leaves the using block before Commit, so no partial grid change is
            // saved.
            using (ITransaction transaction = _nhSession.BeginTransactionEx())
            {
                var session = _nhSession.Get<Session>(args.SessionId);
                if (session == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // Both lookups search only ActiveRaceCompetitors, so the id of an inactive
                // competitor is reported as not found.
                var rc = session.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == args.RaceCompetitorIdToMove);
                if (rc == null)
                {
                    throw new Exception($"RaceCompetitor {args.RaceCompetitorIdToMove} not found in session {args.SessionId}");
                }
                var target = session.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == args.TargetRaceCompetitorId);
                if (target == null)
                {
                    throw new Exception($"Target race competitor {args.TargetRaceCompetitorId} not found");
                }

                // BeforeTarget takes the target's slot; AfterTarget takes the slot after it.
                // Moving forward, target at 5 gives 5 or 6. Moving back, the target itself shifts
                // up one into the freed slot, so one less: rc at 2 and target at 5 give 4 or 5.
                var newGridPosition = (short)(target.GridPosition + ((args.InsertPosition == InsertPositionInfo.After) ? 1 : 0) - ((target.GridPosition > rc.GridPosition) ? 1 : 0));

                //Handle other race competitors affected by this change
                List<RaceCompetitor> gridShuffled = session.ActiveRaceCompetitors.Where(x => x.GridPosition > rc.GridPosition && x.GridPosition <= newGridPosition && x != rc).OrderBy(x => x.GridPosition).ToList();
                // Moving back: competitors between the old and new slot each shift up one into the
                // freed slot. With rc at 2 and new slot 5, those at 3..5 become 2..4. When moving
                // forward this range is empty.
                var newCompetitorGridPosition = rc.GridPosition;
                foreach (var shuffled in gridShuffled)
                {
                    shuffled.GridPosition = newCompetitorGridPosition++;
                }

                rc.GridPosition = newGridPosition;

                //push following down
                List<RaceCompetitor> followingDown = session.ActiveRaceCompetitors.Where(x => x.GridPosition >= newGridPosition && x != rc).OrderBy(x => x.GridPosition).ToList();
                newCompetitorGridPosition = (short)(newGridPosition + 1);
                foreach (var followDown in followingDown)
                {
                    followDown.GridPosition = newCompetitorGridPosition++;
                }

                // Both notifications are built inside the transaction, where the session's
                // entities are still loaded, and sent after commit.
                notification = new SessionGridChanged
                {
                    EventId = session.Event.Id,
                    SessionId = session.Id,
                    DependantSessions = session.QualifyingSessions.Select(x => x.Id).ToArray(),
                    SessionCompetitors = session.GridCompetitors.ToCompetitorInfos(session.Event.NumberDisplayMode, true, session.Event.CompetitorType).ToArray()
                };
                notification2 = new RaceGridChanged
                {
                    EventId = session.Event.Id,
                    SessionId = session.Id,
                    Provisional = session.IsOwnerDriver()
                };

                transaction.Commit();
            }

            _messenger.Send(notification);
            _messenger.Send(notification2);

            // The response carries no data. Success only marks that the command completed.
            return Success(new UpdateGridPositionArgs.Response
            {
            });
        }

        /// <summary>
        /// Releases the NHibernate session this command was given, then lets the base class clean
        /// up.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
