/*
 * Applies the allow-lap-times change to chosen lap passings of a session, and routes the work
 * either to the live timing engine or to the database. If the engine's current race is the
 * requested session, the engine handles the change itself. Otherwise the session is loaded through
 * NHibernate, the changed passings are saved and the result is recalculated in one transaction.
 * Once that transaction has committed, notifications go out for the result, for any changed laps
 * and for any changed passings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command {
    /// <summary>
    /// Binds the AllowLapTimesArgs command name to AllowLapTimesImpl, which does the work.
    /// </summary>
    public class AllowLapTimes : CommandBase<AllowLapTimesArgs, AllowLapTimesArgs.Response, AllowLapTimesImpl> {
        public override string Name => AllowLapTimesArgs.Command;
    }

    public class AllowLapTimesImpl : CommandImplBase<AllowLapTimesArgs, AllowLapTimesArgs.Response> {
        private readonly ITimingEngine _timingEngine;
        private readonly ISession _nhSession;

        private readonly IMessenger _messenger;

        public AllowLapTimesImpl(ITimingEngine timingEngine, ISession nhSession, IMessenger messenger) {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AllowLapTimesArgs.Response Execute(AllowLapTimesArgs args) {
            var passings = new List<Passing>();

            // A live session is handled wholly by the engine, so this branch opens no transaction
            // and sends no notification from this method.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId) {
                _timingEngine.AllowLapTimes(args.LapPassingIds);
            } else {
                using (var t = _nhSession.BeginTransactionEx()) {
                    var ses = _nhSession.Get<Session>(args.SessionId);
                    // An unknown session id throws before anything is saved, so the transaction is
                    // never committed.
                    if (ses == null) throw new Exception($"Session {args.SessionId} not found");
                    var changedLaps = new HashSet<Lap>();
                    var numberOfSectors = 0;

                    var lapPassings = ses.GetPassings(args.LapPassingIds).ToList();
                    // With no matching passings nothing is changed, numberOfSectors stays 0 and
                    // changedLaps stays empty, yet the commit and ConfirmedResultChanged below
                    // still happen.
                    if (lapPassings.Any()) {
                        (var changedPassings, var lapsUpdated) =
                            ses.AllowLapTimes(lapPassings);

                        passings = changedPassings.ToList();
                        changedLaps.AddRange(lapsUpdated);

                        foreach (var p in passings) _nhSession.SaveOrUpdate(p);

                        ses.RecalculateResult();
                        // The sector count for the lap infos is the largest SectorTimes count
                        // among competitors of the first ten session laps, or 0 if there are none;
                        // for example, counts of 2, 3 and 1 give 3.
                        numberOfSectors = ses.GetSessionLaps(false).Take(10)
                            .SelectMany(l => l.Competitors)
                            .Select(l => l.SectorTimes.Count)
                            .OrderByDescending(x => x)
                            .Select(x => x)
                            .FirstOrDefault();
                    }

                    // Notifications are sent only after the commit returns, so a failed commit
                    // throws before any message goes out.
                    t.Commit();
                    
                    _messenger.Send(new ConfirmedResultChanged {SessionId = args.SessionId});

                    // LapsChanged is sent only when AllowLapTimes reported updated laps, and the
                    // HashSet holds each lap once.
                    if (changedLaps.Any()) {
                        _messenger.Send(new LapsChanged {
                            SessionId = ses.Id,
                            ChangedLaps = changedLaps.Select(x => x.ToLapInfo(
                                numberOfSectors,
                                ses.ChequeredFlagTimestamp, ses)).ToArray(),
                            MaxSequence = ses.MaxLapSequence()
                        });
                    }

                    if (passings.Any()) {
                        _messenger.Send(new PassingsUpdated {
                            SessionId = args.SessionId,
                            Passings = passings.Select(p => p.ToPassingInfo()).ToArray()
                        });
                    }
                }
            }

            return Success(new AllowLapTimesArgs.Response());
        }

        public override void Dispose() {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
