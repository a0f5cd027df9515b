/*
 * Assigns a kart to a race competitor and tells the rest of the system about it. If the timing
 * engine has this session loaded as its race, only the engine's in-memory competitor-to-kart
 * mapping is updated. Otherwise the session is loaded inside a transaction and the request is
 * checked. Any old passings are unassigned if asked, then the kart is assigned and passings are
 * remapped through its transponder. Results are recalculated when needed and the transaction is
 * committed. Notifications go out only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using log4net;
using RaceManagement.Core.Model;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Messages;

namespace ObriNoService.Command
{
    /// <summary>
    /// Binds the assign-kart command name to AssignKartImpl, which does the work.
    /// </summary>
    public class AssignKart : CommandBase<AssignKartArgs, AssignKartArgs.Response, AssignKartImpl>
    {
        public override string Name => AssignKartArgs.Command;
    }
    public class AssignKartImpl : CommandImplBase<AssignKartArgs, AssignKartArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ITimingEngine _timingEngine;

        public AssignKartImpl( ISession nhSession, IMessenger messenger, ITimingEngine timingEngine )
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingEngine = timingEngine;
        }

        public override AssignKartArgs.Response Execute(AssignKartArgs args)
        {                        
            // A live race is handled by the timing engine alone: nothing is loaded, checked or
            // sent from here.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                // The engine gets a one-element array holding only the requested kart.
                _timingEngine.AddCompetitorKartMapping( args.RaceCompetitorId, new []{args.KartId} );
            }
            else
            {
                using (var t = _nhSession.BeginTransactionEx())
                {
                    var ses = _nhSession.Get<Session>(args.SessionId);
                    if (ses == null)
                    {
                        return new AssignKartArgs.Response
                        {
                            Success = false,
                            Error = "Session " + args.SessionId + " not found"
                        };
                    }

                    // The competitor is looked up only among the session's active competitors, so
                    // an inactive one is reported as not found.
                    var rc = ses.ActiveRaceCompetitors.FirstOrDefault(c => c.Id == args.RaceCompetitorId);
                    var kart = _nhSession.Get<Kart>(args.KartId);
                    if (rc == null)
                    {
                        return new AssignKartArgs.Response
                        {
                            Success = false,
                            Error = "RaceCompetitor " + args.RaceCompetitorId + " not found"
                        };
                    }

                    if (kart == null)
                    {
                        return new AssignKartArgs.Response
                        {
                            Success = false,
                            Error = "Kart " + args.KartId + " not found"
                        };    
                    }

                    // A kart counts as taken only by another active competitor that is not marked
                    // kart-unassigned and is not a kart competitor; a kart held by those is not a
                    // conflict.
                    var anotherCompetitor = ses.ActiveRaceCompetitors.FirstOrDefault(c => c.Id != args.RaceCompetitorId && !c.KartUnassigned && !c.IsKartCompetitor &&
                                                                                     c.Karts != null && 
                                                                                     c.Karts.Any(k => k.Id == args.KartId));
                    if (anotherCompetitor != null)
                    {
                        throw new Exception("Kart " + kart.Number + " is already assigned to " + anotherCompetitor.EventCompetitor.Name);
                    }

                    // Both start empty so that the save loop and MergeLaps still work when no
                    // unassignment runs.
                    var removedPassings = Enumerable.Empty<Passing>();
                    IReadOnlyCollection<Lap> removedLaps = new List<Lap>();
                    if (args.UnassignExistingPassings && rc.Karts.Any() && !rc.IsKartCompetitor)
                    {
                        (removedPassings, removedLaps) = ses.UnassignKart(rc, true );
                    }

                    // The returned flag is passed on unchanged as PersistentAssignment in
                    // KartAssignmentMessage.
                    var assignmentIsPersistent = ses.AssignKart(rc, kart);
                    // Snapshot of the competitor's karts after the assignment, used later in the
                    // notification.
                    var kartsArray = rc.Karts.Select(k => (k.Id, k.Number, k.Name, k.NumberFgColour, k.NumberBgColour, k.TransponderNumber)).ToArray();
                    // The kart's transponder number is matched against either the transponder Id
                    // or LongNumber; if neither matches, a new Transponder is built with that
                    // number for both values.
                    var tx = _nhSession.Query<Transponder>().FirstOrDefault( t => t.Id == kart.TransponderNumber || t.LongNumber == kart.TransponderNumber ) 
                             ?? new Transponder( kart.TransponderNumber, kart.TransponderNumber);
                    var (newPassings, _, changedLaps) = ses.UpdateMapping(rc, tx);

                    // New and removed passings are both saved, so the removals from UnassignKart
                    // are stored as well.
                    foreach (var p in newPassings.Concat( removedPassings ))
                    {
                        _nhSession.Save(p);
                    }

                    var shouldRecalculatePositions = false;
                    // Results are recalculated only for finished sessions or sessions with
                    // confirmed results; the flag holds the ConfirmedResultChanged message until
                    // after the commit.
                    if (ses.Status == RaceStatus.Finished || ses.ConfirmedResults.Any())
                    {
                        ses.RecalculateResult(false);
                        shouldRecalculatePositions = true;
                    }
                    
                    t.Commit();

                    var allLaps = MergeLaps(changedLaps, removedLaps);

                    if (allLaps.Any())
                    {
                        // Sector count is the largest SectorTimes count among competitors in the
                        // first 10 laps, for example counts 3, 3, 4 give 4, or 0 if there are
                        // none.
                        var numberOfSectors = allLaps.Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                        _messenger.Send(new LapsChanged
                        {
                            SessionId = ses.Id,
                            ChangedLaps = allLaps.Select(l => l.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray(),
                            MaxSequence = ses.MaxLapSequence()
                        });
                    }

                    _messenger.Send(new KartAssignmentMessage
                    {
                        SessionId = args.SessionId,
                        EventCompetitorId = rc.EventCompetitor.Id,
                        PersistentAssignment = assignmentIsPersistent,
                        RaceCompetitorId = rc.Id,
                        AssignedKarts = kartsArray
                    });
                    
                    if (shouldRecalculatePositions)
                    {
                        _messenger.Send(new ConfirmedResultChanged
                        {
                            SessionId = args.SessionId
                        });
                    }

                    _messenger.Send( new KartAssignmentChangedMessage{ SessionId = args.SessionId, UseTxMap = false, RaceCompetitorIds = new []{args.RaceCompetitorId}  });
                }
            }

            // Reached both after the live-engine update and after the database path finishes.
            return Success(new AssignKartArgs.Response());
        }

        /// <summary>
        /// Joins the two lap lists into one list ordered by Sequence, one lap per sequence,
        /// preferring the changed lap. For example, changed {5, 6} and unassigned {6, 8} give 5, 6
        /// (changed), 8. An empty list counts as 0 for both bounds, so the loop then starts at 0,
        /// and sequences with no lap are skipped.
        /// </summary>
        private IReadOnlyCollection<Lap> MergeLaps( IReadOnlyCollection<Lap> changedLaps, IReadOnlyCollection<Lap> unassignedLaps ) 
        {
            var ret = new List<Lap>();
            if (changedLaps.Count == 0 && unassignedLaps.Count == 0)
            {
                return ret;
            }

            var min = Math.Min(changedLaps.Count == 0 ? 0 : changedLaps.Min(l => l.Sequence), unassignedLaps.Count == 0 ? 0 : unassignedLaps.Min(l => l.Sequence));
            var max = Math.Max(changedLaps.Count == 0 ? 0 : changedLaps.Max(l => l.Sequence), unassignedLaps.Count == 0 ? 0 : unassignedLaps.Max(l => l.Sequence));

            for (var i = min; i <= max; i++)
            {
                var l = changedLaps.FirstOrDefault(l => l.Sequence == i) ?? unassignedLaps.FirstOrDefault(l => l.Sequence == i);
                if (l != null)
                {
                    ret.Add(l);
                }
            }

            return ret;
        }
        /// <summary>
        /// Disposes the NHibernate session this command was given.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
        }
    }
}
