/*
 * Ignores a kart's transponder in a session by asking the timing engine first. If the engine does
 * not accept the request, the session's unmatched passings for that transponder are ignored and
 * its result is recalculated. The first transaction only loads and checks the session and kart.
 * The second applies the change and commits, after which ConfirmedResultChanged is sent. Dispose
 * releases the writable session.
 */
using NHibernate;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    using System;

    using ObriNo.Core;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Notification;

    public class IgnoreKart : CommandBase<IgnoreKartArgs, IgnoreKartArgs.Response, IgnoreKartImpl>
    {
        public override string Name => IgnoreKartArgs.Command;
    }

    public class IgnoreKartImpl : CommandImplBase<IgnoreKartArgs, IgnoreKartArgs.Response>
    {
        private readonly IMessenger _messenger;
        private readonly ISession _nhSession;
        private readonly ITimingEngine _timingEngine;

        public IgnoreKartImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
        }

        public override IgnoreKartArgs.Response Execute(IgnoreKartArgs args)
        {
            RaceManagement.Core.Model.Session session;
            Kart kart;

            // Loading happens in its own committed transaction, so a missing session or kart fails
            // before the timing engine is called.
            using (var tx = _nhSession.BeginTransactionEx())
            {
                session = _nhSession.Get<RaceManagement.Core.Model.Session>(args.SessionId);

                if (session == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                kart = _nhSession.Get<Kart>(args.KartId);
                if (kart == null) throw new Exception($"Kart {args.KartId} not found");

                tx.Commit();
            }

            // When IgnoreTransponder returns true, the method returns here, so nothing is written
            // and no notification is sent.
            if (_timingEngine.IgnoreTransponder(args.SessionId, kart.TransponderNumber))
            {
                return Success(new IgnoreKartArgs.Response());
            }

            using (var tx = _nhSession.BeginTransactionEx())
            {
                session.IgnoreUnmatchedPassings(kart.TransponderNumber);
                session.RecalculateResult();

                tx.Commit();

                // The notification is sent only after the commit, so it follows the saved change.
                _messenger.Send(new ConfirmedResultChanged { SessionId = args.SessionId });
                return Success(new IgnoreKartArgs.Response());
            }
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
        }
    }
}
