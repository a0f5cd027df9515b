/*
 * Applies a batch of penalties to race competitors of one session and links each one to the
 * incident decision it came from. One transaction covers the whole batch. For each entry, Execute
 * looks up the competitor and the penalty type and builds the penalty. It attaches the penalty
 * only to a decision that exists and has no penalty yet. The session result is then recalculated
 * and committed, and two notifications go out. Any lookup that fails throws before Commit, so none
 * of the batch is saved.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command.Incidents;
using ObriNoService.Contracts.Notification;
using ObriNoService.Contracts.Notification.Incidents;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Incidents;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command.Incidents
{
    public class AddIncidentPenalties : CommandBase<AddIncidentPenaltiesArgs, AddIncidentPenaltiesArgs.Response, AddIncidentPenaltiesImpl>
    {
        public override string Name => AddIncidentPenaltiesArgs.Command;
    }

    /// <summary>
    /// Owns the injected NHibernate session and disposes it along with itself.
    /// </summary>
    public class AddIncidentPenaltiesImpl : CommandImplBase<AddIncidentPenaltiesArgs, AddIncidentPenaltiesArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public AddIncidentPenaltiesImpl(
            ISession nhSession,
            IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddIncidentPenaltiesArgs.Response Execute(AddIncidentPenaltiesArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // Loads the session together with its passings, so that RecalculateResult below
                // has the data it works from.
                var session = new NhSessionWrapper(_nhSession).LoadSessionWithPassings(args.SessionId);
                if (session == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // An empty Penalties list still recalculates, commits and sends both
                // notifications.
                foreach (var pen in args.Penalties)
                {
                    // Only active race competitors of this session match. A competitor id from
                    // another session, or an inactive one, throws.
                    var competitor = session.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == pen.RaceCompetitorId);
                    if (competitor == null)
                    {
                        throw new Exception($"RaceCompetitor {pen.RaceCompetitorId} not found");
                    }
                    var penaltyType = _nhSession.Get<PenaltyTypeBase>(pen.PenaltyType.Id);
                    if (penaltyType == null)
                    {
                        throw new Exception($"PenaltyType {pen.PenaltyType} not found");
                    }
                    // The champ penalty value is passed only when ApplyToChamp is set. Otherwise
                    // null goes in, whatever ChampPenalty holds.
                    var penalty = penaltyType
                        .CreatePenalty(pen.PenaltyValue, competitor, pen.Comment, pen.ApplyToChamp, pen.ApplyToChamp ? (int?)pen.ChampPenalty : null);
                    if (penalty == null)
                    {
                        throw new Exception("Unknown penalty type " + pen.PenaltyType);
                    }

                    // If the decision is missing or already holds a penalty, the penalty just
                    // built is dropped. It is not saved or added, so repeating a request for a
                    // decision that already has a penalty adds nothing.
                    var decision = _nhSession.Get<IncidentDecision>(pen.IncidentDecisionId);
                    if (decision != null && decision.Penalty == null)
                    {
                        // Stamping TimeAppliedInTimingUtc is what drops a non-archived decision
                        // from FindUnappliedIncidents' result.
                        decision.TimeAppliedInTimingUtc = DateTime.UtcNow;
                        decision.Penalty = penalty;
                        decision.RequestResync();
                        session.AddPenalty(penalty);
                        _nhSession.Save(penalty);
                    }
                }

                // Runs once after the loop, so the result reflects every penalty added in this
                // batch before it is committed.
                session.RecalculateResult(false);
                tx.Commit();

                // Both messages are sent only after Commit, so a batch that threw is never
                // announced.
                _messenger.Send(new ConfirmedResultChanged { SessionId = args.SessionId });
                _messenger.Send(new IncidentDecisionsChanged
                {
                    EventId = session.Event.Id
                });
                return Success(new AddIncidentPenaltiesArgs.Response());
            }
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
