/*
 * Applies a penalty to one active competitor in a session and recalculates the session result, all
 * in one transaction. The session is loaded together with its passings, and the competitor must be
 * among its active entrants. The penalty type then builds the concrete penalty from the value,
 * comment and championship settings. After commit, a ConfirmedResultChanged message is sent and
 * the penalty is returned as penalty info for that session.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;

namespace ObriNoService.Command
{
    public class AddPenalty : CommandBase<
        AddPenaltyArgs,
        AddPenaltyArgs.Response,
        AddPenaltyImpl
    >
    {
        public override string Name => AddPenaltyArgs.Command;
    }

    public class AddPenaltyImpl : CommandImplBase<AddPenaltyArgs, AddPenaltyArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;

        public AddPenaltyImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddPenaltyArgs.Response Execute(AddPenaltyArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var ses = new NhSessionWrapper(_nhSession).LoadSessionWithPassings(args.SessionId);
                if (ses == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // Only active entrants are searched, so a competitor who is no longer active is
                // reported as not found.
                var rc = ses.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == args.RaceCompetitorId);
                if (rc == null)
                {
                    throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found");
                }

                var penaltyType =
                    _nhSession.Get<RaceManagement.Core.Model.Penalties.PenaltyTypeBase>(args.PenaltyType.Id);
                if (penaltyType == null)
                {
                    throw new Exception($"PenaltyType {args.PenaltyType} not found");
                }

                // The championship penalty is passed only when ApplyToChamp is set. Otherwise null
                // is passed, whatever ChampPenalty holds.
                var penalty = penaltyType.CreatePenalty(
                    args.PenaltyValue,
                    rc,
                    args.Comment,
                    args.ApplyToChamp,
                    !args.ApplyToChamp
                        ? (int?)null
                        : args.ChampPenalty);

                // A null result from CreatePenalty is reported as an unknown penalty type.
                if (penalty == null)
                {
                    throw new Exception("Unknown penalty type " + args.PenaltyType);
                }

                ses.AddPenalty(penalty);
                _nhSession.Save(penalty);

                // Recalculation runs after the penalty is attached and saved, so the new result
                // includes it. The passings were loaded together with the session above.
                ses.RecalculateResult(false);

                tx.Commit();


                // The message is sent after commit but still inside the using block.
                _messenger.Send(new ConfirmedResultChanged
                {
                    SessionId = args.SessionId
                });

                return Success(new AddPenaltyArgs.Response
                {
                    Penalty = penalty.ToCompetitorPenaltyInfo(args.SessionId)
                });
            }
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
