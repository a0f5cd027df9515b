/*
 * Deletes one penalty from a session and recalculates the session's result, also unlinking any
 * incident decision that pointed at the penalty. The session is loaded with its passings through
 * NhSessionWrapper. An unknown session or competitor throws. An unknown penalty id is not an
 * error: the transaction commits with no change and no messages are sent.
 */
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Contracts.Notification.Incidents;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Incidents;

namespace ObriNoService.Command
{
    public class RemovePenalty : CommandBase<RemovePenaltyArgs, RemovePenaltyArgs.Response, RemovePenaltyImpl>
    {
        public override string Name => RemovePenaltyArgs.Command;
    }

    public class RemovePenaltyImpl : CommandImplBase<RemovePenaltyArgs, RemovePenaltyArgs.Response>
    {
        private readonly NHibernate.ISession _nhSession;
        private readonly IMessenger _messenger;

        public RemovePenaltyImpl(NHibernate.ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override RemovePenaltyArgs.Response Execute(RemovePenaltyArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var session = new NhSessionWrapper(_nhSession).LoadSessionWithPassings(args.SessionId);
                var incidentDecisionAffected = false;

                if (session == null)
                {
                    throw new System.Exception($"Session {args.SessionId} not found");
                }
                // The competitor is only checked for existence in the session. The penalty lookup
                // below is not limited to that competitor.
                if (session.RaceCompetitors.FirstOrDefault(x => x.Id == args.RaceCompetitorId) == null)
                {
                    throw new System.Exception($"RaceCompetitor {args.RaceCompetitorId} not found");
                }

                // The penalty is found among the session's own penalties, so a penalty id from
                // another session counts as not found.
                var penalty = session.Penalties.FirstOrDefault(p => p.Id == args.PenaltyId);
                if (penalty != null)
                {
                    // Only the first decision that references the penalty is unlinked, and this
                    // happens before the penalty is deleted.
                    var incidentDecision = _nhSession.Query<IncidentDecision>().FirstOrDefault(d => d.Penalty == penalty);
                    if (incidentDecision != null)
                    {
                        incidentDecision.Penalty = null;
                        incidentDecision.TimeAppliedInTimingUtc = null;
                        // After the penalty link and applied time are cleared, the decision is
                        // marked for resync.
                        incidentDecision.RequestResync();
                        incidentDecisionAffected = true;
                    }

                    // The penalty is removed from the session's collection, then deleted from the
                    // database, and then the result is recalculated without it.
                    session.RemovePenalty(penalty);

                    _nhSession.Delete(penalty);

                    session.RecalculateResult(false);
                }

                tx.Commit();

                // Messages go out only when a penalty was actually removed, and only after the
                // commit. IncidentDecisionsChanged is sent only when a decision was unlinked.
                if (penalty != null)
                {
                    _messenger.Send(new ConfirmedResultChanged { SessionId = args.SessionId });
                    if (incidentDecisionAffected)
                    {
                        _messenger.Send(new IncidentDecisionsChanged { EventId = session.Event.Id });
                    }
                }
            }

            return Success(new RemovePenaltyArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
