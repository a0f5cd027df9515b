/*
 * Assigns a tyre type and an engine to one competitor in a session, saves the change, and then
 * informs listeners and the timing engine. The competitor is found by session id plus event
 * competitor id within a transaction. After the commit, a TyresRegistered message is sent first
 * and the timing engine is told second.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class RegisterTyres : CommandBase<RegisterTyresArgs, RegisterTyresArgs.Response, RegisterTyresImpl>
    {
        public override string Name => RegisterTyresArgs.Command;
    }

    public class RegisterTyresImpl : CommandImplBase<RegisterTyresArgs, RegisterTyresArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public RegisterTyresImpl(ITimingEngine timingEngine, ISession nhSession, IMessenger messenger)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override RegisterTyresArgs.Response Execute(RegisterTyresArgs args)
        {
            RaceCompetitor rc;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // All matching rows are loaded and the first is taken, so if several race
                // competitors match, whichever the query returns first is updated.
                rc = _nhSession.QueryOver<RaceCompetitor>()
                    .Where(x => x.Session.Id == args.SessionId)
                    .And(x => x.EventCompetitor.Id == args.EventCompetitorId)
                    .List()
                    .FirstOrDefault();

                if (rc == null)
                {
                    throw new Exception($"No race competitor found for Session {args.SessionId}, EventCompetitor {args.EventCompetitorId} not found");
                }

                // The incoming tyre type is cast straight to the core enum, so its numeric values
                // must line up with that enum.
                rc.TyreType = (ObriNo.Core.Enums.TyreType)args.TyreType;

                // The race competitor's engine is always overwritten, even with null or blank. The
                // event competitor's engine changes only for a non-blank value, so blank input
                // clears the session value but keeps the stored one.
                rc.Engine = args.Engine;
                if (!string.IsNullOrWhiteSpace(args.Engine))
                {
                    // also update the persistent record of engine on the event competitor
                    rc.EventCompetitor.Engine = args.Engine;
                }

                tx.Commit();
            }

            _messenger.Send(new TyresRegistered { SessionId = args.SessionId, RaceCompetitorId = rc.Id, TyreType = args.TyreType });
            // The engine receives rc.TyreType, the value after the enum cast.
            _timingEngine.TyresAssigned(args.SessionId, rc.Id, rc.TyreType);
            return Success(new RegisterTyresArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
