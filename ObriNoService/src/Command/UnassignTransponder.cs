/*
 * Removes a transponder from a race competitor by one of two paths. When the session is the race
 * the timing engine currently holds, the engine makes the change in memory. Otherwise the stored
 * session is loaded through NHibernate: the competitor's passings are unassigned, the kart number
 * or kart is cleared, the result is recalculated and the transaction is committed. Both paths send
 * ConfirmedResultChanged; only the stored path also sends KartAssignmentChangedMessage.
 */
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command
{
    public class UnassignTransponder : CommandBase<UnassignTransponderArgs, UnassignTransponderArgs.Response, UnassignTransponderImpl> 
    {
        public override string Name => UnassignTransponderArgs.Command;
    }

    public class UnassignTransponderImpl : CommandImplBase<UnassignTransponderArgs, UnassignTransponderArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        private readonly NHibernate.ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _settings;

        public UnassignTransponderImpl(ITimingEngine timingEngine, NHibernate.ISession nhSession, IMessenger messenger, ITimingSettings timingSettings)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
            _settings = timingSettings;
        }

        public override UnassignTransponderArgs.Response Execute(UnassignTransponderArgs args)
        {
            // The null check guards Race before its Id is read. Any other session id, including
            // when no race is loaded, takes the database path.
            if(_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            { 
                _timingEngine.UnassignTransponder(args.RaceCompetitorId, args.Transponder);
                _messenger.Send(new ConfirmedResultChanged { SessionId = args.SessionId });
            }
            else
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    var session = _nhSession.Get<Session>(args.SessionId);
                    if (session == null)
                    {
                        throw new System.Exception($"Session {args.SessionId} not found");
                    }

                    // Only active race competitors are searched, so a competitor who is in the
                    // session but not active is reported as not found.
                    var raceCompetitor =
                        session.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == args.RaceCompetitorId);
                    if (raceCompetitor == null)
                    {
                        throw new System.Exception($"RaceCompetitor {args.RaceCompetitorId} not found in session {args.SessionId}");
                    }
                    
                    session.UnassignPassings(raceCompetitor);

                    // The transponder map applies only when both the global setting and the
                    // session's event enable it; for example, global on but event off falls
                    // through to the kart branch.
                    var useTxMap = _settings.UseTransponderMap && session.Event.UseTransponderMap;
                    if (useTxMap)
                    {
                        session.ClearKartNumber(raceCompetitor, true);
                    }
                    else if (raceCompetitor.Karts.Any())
                    {
                        // Reached only when the map is off and the competitor holds at least one
                        // kart; otherwise no kart change is made.
                        session.UnassignKart(raceCompetitor, true);
                    }

                    // Recalculated after the passing and kart changes, so the stored result
                    // reflects them before Commit.
                    session.RecalculateResult(false);

                    tx.Commit();

                    // Sent after Commit. The kart message carries the useTxMap choice and the
                    // single competitor id, so listeners know which kind of clearing took place.
                    _messenger.Send(new ConfirmedResultChanged { SessionId = session.Id });
                    _messenger.Send(new KartAssignmentChangedMessage
                    {
                        SessionId = args.SessionId,
                        UseTxMap = useTxMap,
                        RaceCompetitorIds = new[] { raceCompetitor.Id }
                    });
                }
            }
            
            return Success(new UnassignTransponderArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
