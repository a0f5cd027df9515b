/*
 * Ignores a transponder in a session, either through the timing engine or, for a session the
 * engine is not running, by updating the stored passings. Execute first checks in its own
 * transaction that the session exists. It returns at once if the engine accepts the request.
 * Otherwise it requires the engine's current race to be absent or a different session, marks the
 * unmatched passings as ignored, saves them, recalculates the result, and announces the change.
 */
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine;
using System;
using RaceManagement.Core.Data.NHibernate;

namespace ObriNoService.Command
{
    using ObriNo.Core;
    using Contracts.Command;
    using Contracts.Notification;

    public class IgnoreTransponder : CommandBase<IgnoreTransponderArgs, IgnoreTransponderArgs.Response, IgnoreTransponderImpl>
    {
        public override string Name => IgnoreTransponderArgs.Command;
    }

    public class IgnoreTransponderImpl : CommandImplBase<IgnoreTransponderArgs, IgnoreTransponderArgs.Response>
	{
        private readonly ISession _nhSession;
        private readonly ITimingEngine _timingEngine;
        private readonly IMessenger _messenger;

        public IgnoreTransponderImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
        }

        public override IgnoreTransponderArgs.Response Execute(IgnoreTransponderArgs args)
		{
            RaceManagement.Core.Model.Session session;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                session = _nhSession.Get<RaceManagement.Core.Model.Session>(args.SessionId);
                if (session == null)
                {
                    throw new Exception("Session " + args.SessionId + " not found");
                }

                tx.Commit();
            }

            if (_timingEngine.IgnoreTransponder(args.SessionId, args.Transponder))
            {
                return Success(new IgnoreTransponderArgs.Response());
            }

			// If the engine returned false while running this very session, the stored data is
			// left untouched and the call fails.
			if (_timingEngine.Race == null || _timingEngine.Race.Id != args.SessionId) 
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    // Only the first tuple item, the affected passings, is used, and each passing
                    // is saved explicitly before the result is recalculated.
                    var (unmatchedPassings, _) = session.IgnoreUnmatchedPassings(args.Transponder);
                    foreach (var passing in unmatchedPassings)
                    {
                        _nhSession.Save(passing);
                    }
                    session.RecalculateResult();
                    tx.Commit();
                }

                // This is sent after the transaction is disposed. It also carries the event id and
                // whether ChampRound has a value.
                _messenger.Send(new ConfirmedResultChanged { SessionId = session.Id, EventId = session.Event.Id, IsChampRound = session.ChampRound.HasValue });
            }
            else
            {
                throw new Exception("Session " + args.SessionId + " is not the current session");
            }
            return Success(new IgnoreTransponderArgs.Response());
		}

        public override void Dispose()
        {
            _nhSession.Dispose();
        }

    }
}
