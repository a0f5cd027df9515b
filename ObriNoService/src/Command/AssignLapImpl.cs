/*
 * Reassigns a lap passing to a race competitor in a session. When the timing engine currently
 * holds that session as its race, the engine does all the work. Otherwise the stored session is
 * loaded, changed, saved, recalculated and committed inside one NHibernate transaction. After
 * that, notifications are sent for the confirmed result and for any changed laps. The class owns
 * the injected NHibernate session and disposes it.
 */
using System;
using System.Linq;
using ObriNoService.Contracts.Command;
using log4net;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using ObriNo.Core;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;

namespace ObriNoService.Command
{
    public class AssignLapImpl : CommandImplBase<AssignLapArgs, AssignLapArgs.Response>
    {
        readonly IMessenger _messenger;
        readonly ISession _nhSession;
        readonly ITimingEngine _timingEngine;

        public AssignLapImpl(ISession nhSession, IMessenger messenger, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingEngine = timingEngine;
        }

        public override AssignLapArgs.Response Execute(AssignLapArgs args)
        {
            // Race is null-checked before its Id is read. On this path the engine does the
            // assignment, and this method sends no notifications of its own.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                _timingEngine.AssignLap(args.SessionId, args.LapPassingId, args.RaceCompetitorId);
            }
            else
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    var ses = _nhSession.Get<Session>(args.SessionId);
                    if (ses == null) throw new Exception($"Session {args.SessionId} not found");
                    // Only ActiveRaceCompetitors are searched, so a competitor who is not active
                    // causes the "not found" exception.
                    var raceCompetitor = ses.ActiveRaceCompetitors.FirstOrDefault(c => c.Id == args.RaceCompetitorId);
                    if (raceCompetitor == null) throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found");

                    // Only the returned passings are saved explicitly. The changed laps are used
                    // only to build the LapsChanged notice below.
                    var (changedPassings, changedLaps) = ses.AssignLap(args.LapPassingId, raceCompetitor);

                    foreach (var p in changedPassings) _nhSession.Save(p);

                    // Recalculating before Commit lets the new results be written in the same
                    // transaction as the saved passings.
                    ses.RecalculateResult(false);
                    tx.Commit();

                    // A confirmed result notice is sent only when the session is not in InProgress
                    // status.
                    if (ses.Status != RaceStatus.InProgress)
                    {
                        _messenger.Send(new ConfirmedResultChanged { SessionId = args.SessionId });
                    }

                    if (changedLaps.Any())
                    {
                        // This takes the largest SectorTimes count over the competitors of at most
                        // the first 10 changed laps. For counts 2, 3 and 1 it yields 3, and it
                        // yields 0 when there are no competitors. Every ToLapInfo call gets this
                        // value.
                        var numberOfSectors = changedLaps.Take(10).SelectMany(l => l.Competitors)
                            .Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                        _messenger.Send(new LapsChanged
                        {
                            SessionId = ses.Id,
                            ChangedLaps = changedLaps.Select(l =>
                                l.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray(),
                            MaxSequence = ses.MaxLapSequence()
                        });
                    }
                }
            }

            return Success(new AssignLapArgs.Response());

        }

        public override void Dispose()
        {
            // This closes the NHibernate session passed to the constructor, so the instance cannot
            // run Execute again.
            _nhSession.Dispose();
        }
    }
}
