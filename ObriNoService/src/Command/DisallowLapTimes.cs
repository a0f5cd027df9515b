/*
 * Applies a request to disallow the lap times of selected passings in one session. When the timing
 * engine's current race is that session, the engine gets the passing ids and nothing else happens
 * here. Otherwise the session is loaded through NHibernate in a transaction. The model disallows
 * the matching passings, and the changed passings are saved and the result recalculated. After the
 * commit, result, lap and passing notifications are sent. The command class only supplies the
 * name; the Impl does the work and disposes the NHibernate session it was given.
 */
using System;
using System.Linq;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using ObriNo.Core;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command {
    public class DisallowLapTimes : CommandBase<DisallowLapTimesArgs, DisallowLapTimesArgs.Response, DisallowLapTimesImpl>
    {
        public override string Name
        {
            get { return DisallowLapTimesArgs.Command; }
        }
    }

    public class
        DisallowLapTimesImpl : CommandImplBase<Contracts.Command.DisallowLapTimesArgs, Contracts.Command.DisallowLapTimesArgs.Response>
    {
        private readonly ITimingEngine  _timingEngine;
        private readonly ISession                  _nhSession;
        private readonly IMessenger _messenger;

        public DisallowLapTimesImpl(
            ITimingEngine timingEngine,
            ISession nhSession,
            IMessenger messenger)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override DisallowLapTimesArgs.Response Execute(DisallowLapTimesArgs args)
        {
            // Declared before the branch and left empty when no passing matches, so the
            // PassingsUpdated message further down is skipped.
            var updatedPassings = new System.Collections.Generic.List<Passing>();
            // Race is null when the engine has no running race; only an id match sends the change
            // to the engine, and that branch writes and sends nothing here.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                _timingEngine.DisallowLapTimes(args.LapPassingIds);
            }
            else
            {
                using (var t = _nhSession.BeginTransactionEx())
                {
                    var ses = _nhSession.Get<Session>(args.SessionId);

                    // guard:
                    if (ses == null)
                    {
                        // A missing session aborts before anything is changed; disposing the
                        // transaction without a commit leaves the database untouched.
                        throw new Exception($"Session {args.SessionId} not found");
                    }

                    // A HashSet, so a lap returned more than once is reported once.
                    var updatedLaps = new System.Collections.Generic.HashSet<Lap>();
                    // Stays 0 when no passings match, but then updatedLaps is empty and no
                    // LapsChanged is built with it.
                    int numberOfSectors = 0;
                    
                    var passings = ses.GetPassings(args.LapPassingIds).ToList();

                    // With no matching passings the model is not touched, yet the commit and
                    // ConfirmedResultChanged below still run.
                    if (passings.Any())
                    {
                        var (p,laps) = ses.DisallowLapTimes(passings);
                        updatedPassings = p.ToList();
                        updatedLaps.AddRange(laps);

                        foreach (var p1 in updatedPassings)
                        {
                            _nhSession.SaveOrUpdate(p1);
                        }

                        // Recalculated after the passings change and before the commit, so the
                        // result reflects them in the same transaction.
                        ses.RecalculateResult(false);

                        // Takes the first ten session laps, gathers each competitor entry's sector
                        // count and keeps the largest; counts 3, 3 and 2 give 3, and no laps give
                        // 0.
                        numberOfSectors = ses.GetSessionLaps().Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                    }

                    // Committing before any Send means a failed commit throws and no notification
                    // goes out.
                    t.Commit();

                    _messenger.Send(new ConfirmedResultChanged
                    {
                        SessionId = args.SessionId
                    });
                    if (updatedLaps.Any())
                    {
                        _messenger.Send(new LapsChanged
                                        {
                                            SessionId = ses.Id, 
                                            ChangedLaps = updatedLaps.Select(x => x.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray(),
                                            MaxSequence = ses.MaxLapSequence()
                                         });
                    }

                    if (updatedPassings.Any())
                    {
                        _messenger.Send(new PassingsUpdated()
                        {
                            SessionId = args.SessionId,
                            Passings = updatedPassings.Select(p => p.ToPassingInfo()).ToArray()
                        });
                    }
                }
            }
            return Success(new Contracts.Command.DisallowLapTimesArgs.Response());
        }

        public override void Dispose()
        {
            // The Impl owns the injected session and closes it before the base cleanup.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
