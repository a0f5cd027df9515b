/*
 * Assigns a photocell aux-input passing to a race competitor. AssignPhotocellPassing ties the
 * command name to AssignPhotocellPassingImpl. Execute first checks in a short transaction that the
 * session exists, then asks the timing engine. If the engine returns true the command succeeds at
 * once. If it returns false or throws, a database path runs instead: it finds the aux input and
 * competitor on the already loaded session, applies the assignment, and saves the passings. It
 * then commits and sends ConfirmedResultChanged, plus PassingsUpdated and LapsChanged when there
 * are changes. Both transactions use the same NHibernate session.
 */
using System;
using System.Linq;
using ObriNoService.Contracts.Command;
using log4net;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNoService.Extensions;

namespace ObriNoService.Command
{
    public class AssignPhotocellPassing : 
        CommandBase<AssignPhotocellPassingArgs, AssignPhotocellPassingArgs.Response, AssignPhotocellPassingImpl>
    {
        /// <summary>
        /// The command is found under the name constant defined on its argument contract.
        /// </summary>
        public override string Name => AssignPhotocellPassingArgs.Command;
    }

    public class AssignPhotocellPassingImpl : CommandImplBase<AssignPhotocellPassingArgs, AssignPhotocellPassingArgs.Response>
    {
        readonly IMessenger _messenger;
        readonly ITimingSettings _settings;
        readonly ISession _nhSession;
        readonly ITimingEngine _timingEngine;

        public AssignPhotocellPassingImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
            _settings = timingSettings;
        }

        public override AssignPhotocellPassingArgs.Response Execute(AssignPhotocellPassingArgs args)
        {
            // The session entity is declared outside the first using block so the fallback
            // transaction can reuse it without loading it again.
            Session ses;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                ses = _nhSession.Get<Session>(args.SessionId);

                if (ses == null) throw new Exception("Session " + args.SessionId + " not found");
                
                tx.Commit();
            }

            try
            {
                // A true result ends the command here. False or an exception moves on to the
                // database path.
                if (_timingEngine.AssignPhotocellPassing(args.SessionId, args.AuxInputId, args.RaceCompetitorId))
                {
                    return Success(new AssignPhotocellPassingArgs.Response());
                }
            }
            catch (Exception)
            {
                // Just fallback on alternate method below
            }

            using (var tx = _nhSession.BeginTransactionEx())
            {
                var auxInput = ses.AuxInputs.FirstOrDefault(x => x.Id == args.AuxInputId);
                if (auxInput == null) throw new Exception($"AuxInput {args.AuxInputId} not found");

                // Unlike the lap assignment, this searches all RaceCompetitors, not only the
                // active ones.
                var competitor = ses.RaceCompetitors.FirstOrDefault(x => x.Id == args.RaceCompetitorId);

                if (competitor == null) throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found");

                // Each non-null result row counts as 3 sectors if Sector3Time is set, otherwise 2
                // if Sector2Time is set, otherwise 1, and the maximum is kept. Rows with only
                // sector 1 plus one row with sector 2 give 2, and no rows give 0. The value comes
                // from the results before the assignment below.
                var numberOfSectors = ses.GetFilteredResult(false, false, ses.ConfirmedResults).Item1.Where(x => x != null).Select( x =>
                {
                    if (!x.Sector3Time.HasValue)
                    {
                        if (!x.Sector2Time.HasValue)
                            return 1;
                        else
                        {
                            return 2;
                        }
                    } else
                    {
                        return 3;
                    }
                } ).OrderByDescending(x => x).FirstOrDefault();

                // FirstPassingReceived clock start mode is always used on this path.
                var (passings, stoppedCompetitors, aux, changedLaps) = ses.AssignPhotocellPassing(auxInput, competitor, ClockStartMode.FirstPassingReceived);

                foreach (var p in passings)
                { 
                    // SaveOrUpdate handles passings that are new as well as ones already stored.
                    _nhSession.SaveOrUpdate(p);
                }

                // Results are recalculated only outside InProgress status, but ConfirmedResultChanged is
                // sent in every case after the commit.
                if (ses.Status != RaceStatus.InProgress)
                {
                    ses.RecalculateResult(false);
                }
                tx.Commit();

                _messenger.Send(new ConfirmedResultChanged {SessionId = ses.Id});

                if (passings.Any())
                {
                    // Each changed passing is converted with ToPassingInfo, and the notice is
                    // skipped when nothing changed.
                    _messenger.Send(new PassingsUpdated()
                    {
                        SessionId = ses.Id,
                        Passings = passings.Select(p => p.ToPassingInfo()).ToArray()
                    });
                }

                if (changedLaps.Any())
                {
                    // This reuses the sector count computed before the assignment, together with
                    // the session's current maximum lap sequence.
                    _messenger.Send(new LapsChanged
                    {
                        SessionId = ses.Id,
                        MaxSequence = ses.MaxLapSequence(),
                        ChangedLaps = changedLaps.Select(l =>
                            l.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray()
                    });
                }
            } 

            return Success(new AssignPhotocellPassingArgs.Response());
        }

        public override void Dispose()
        {
            // This closes the injected NHibernate session, which ends this instance's use.
            _nhSession.Dispose();
        }
    }
}
