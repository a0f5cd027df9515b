/*
 * Assigns a kart, and the transponder mapped to that kart, to a race competitor in a session. If
 * the timing engine's current race is that session, the request goes to the engine. Otherwise the
 * session is changed in the database under a transaction: the code checks the competitor, finds
 * the kart's transponder map, deals with competitors already on the kart and attaches unmatched
 * passings. It recalculates results for started sessions and commits, then sends notifications
 * about the assignment, displaced competitors, updated event competitors and reassigned passings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Command;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine;
using NHibernate;

namespace ObriNoService.Command
{
    public class AssignKartFromTxMapImpl : CommandImplBase<AssignKartFromTxMapArgs, AssignKartFromTxMapArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ITimingEngine _timingEngine;

        public AssignKartFromTxMapImpl(ISession nhSession, IMessenger messenger, ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingEngine = timingEngine;
        }

        public override AssignKartFromTxMapArgs.Response Execute(AssignKartFromTxMapArgs args)
        {
            // Only a session whose Id matches the engine's current race goes to the engine. In
            // that case nothing is done here with the database or the messenger, and a success
            // response is returned.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                _timingEngine.AssignKartFromTxMap(args.SessionId, args.RaceCompetitorId, args.KartNumber);
            }
            else
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    var session = _nhSession.Get<Session>(args.SessionId);
                    if (session == null)
                    {
                        // These validation failures return an unsuccessful response instead of
                        // throwing. Leaving the using block this way disposes the transaction
                        // without a commit.
                        return new AssignKartFromTxMapArgs.Response()
                        {
                            Success = false,
                            Error = $"Session {args.SessionId} not found"
                        };
                    }

                    // Check competitor is appropriate for this road map
                    var raceCompetitor = session.ActiveRaceCompetitors.FirstOrDefault(c => c.Id == args.RaceCompetitorId);
                    if (raceCompetitor == null)
                    {
                        return new AssignKartFromTxMapArgs.Response()
                        {
                            Success = false,
                            Error = $"RaceCompetitor {args.RaceCompetitorId} not found"
                        };
                    }

                    if (raceCompetitor.Group.UseTxMap == false)
                    {
                        return new AssignKartFromTxMapArgs.Response()
                        {
                            Success = false,
                            Error = $"This competitor's group does not allow Transponder Map assignments"
                        };
                    }


                    // A null anywhere in this chain counts as not owner-driver, so the assignment
                    // is allowed.
                    if (raceCompetitor.EventCompetitor?.Competitor?.RaceClass?.IsOwnerDriver == true)
                    {
                        return new AssignKartFromTxMapArgs.Response()
                        {
                            Success = false,
                            Error = "Cannot assign vehicle to an owner-driver"
                        };
                    }

                    // Every map for the kart number is loaded and the first one is used. A missing
                    // map throws instead of returning a failed response.
                    var txm = _nhSession.QueryOver<TransponderMap>().Where(m => m.KartNumber == args.KartNumber).List().FirstOrDefault();
                    if (txm == null)
                    {
                        throw new Exception($"No transponder map for kart {args.KartNumber}");
                    }

                    // The target competitor is excluded, so giving a competitor the kart it
                    // already holds is not treated as a conflict.
                    var existingCompetitors = session.ActiveRaceCompetitors.Where(c => c.Id != args.RaceCompetitorId &&
                                                                                   c.KartNumber == args.KartNumber).ToList();

                    var removedCompetitors = new List<RaceCompetitor>();

                    if (existingCompetitors.Count > 0)
                    {
                        // If session is notstarted, we can allow replacement of one competitor with another
                        if (session.Status == RaceStatus.NotStarted)
                        {
                            // Before the start, every current holder loses the kart number and is
                            // recorded so they can be notified below.
                            foreach (var c in existingCompetitors)
                            {
                                session.ClearKartNumber(c, false);
                                removedCompetitors.Add(c);
                            }
                        }
                        else if ((existingCompetitors.Count >= 1) &&
                             existingCompetitors.All(a => a.IsKartCompetitor))
                            {
                                // After the start, holders that are all kart competitors keep
                                // their kart number but lose their passings. Any other mix throws,
                                // naming only the first holder.
                                foreach (var c in existingCompetitors)
                                {
                                    session.UnassignPassings(c);
                                }
                            }
                        else
                        {
                            throw new Exception(
                                $"Kart {args.KartNumber} is already assigned to {existingCompetitors.First().EventCompetitor.Name}");
                        }
                    }

                    // If no Transponder is stored with the map's TransponderId, one is constructed
                    // from that Id.
                    var transponder = _nhSession.Get<Transponder>(txm.TransponderId) ??
                                      new Transponder(txm.TransponderId, txm.TransponderId);

                    // The event's RetainKartAcrossSessions setting is passed to SetKartNumber and
                    // repeated in every kart message below.
                    var persistentAssignment = session.Event.RetainKartAcrossSessions;
                    raceCompetitor.SetKartNumber(args.KartNumber, persistentAssignment);

                    // Item1 of the returned tuple holds the passings that are reported in
                    // PassingsUpdated further down.
                    var assignResult = session.AssignUnmatchedPassings(transponder, raceCompetitor);

                    // re-calculate results (unless session is not started, in which case 
                    // we're just re-assigning karts without changing confirmed results)
                    if (session.Status != RaceStatus.NotStarted)
                    {
                        session.RecalculateResult(false);
                    }

                    // Every message below is sent only after this commit.
                    tx.Commit();

                    // A session that has not started announces the kart assignment,
                    // otherwise the recalculated result is announced
                    if (session.Status == RaceStatus.NotStarted)
                    {
                        _messenger.Send(new TxMappedKartAssigned
                        {
                            SessionId = session.Id,
                            EventCompetitorId = raceCompetitor.EventCompetitor.Id,
                            RaceCompetitorId = raceCompetitor.Id,
                            KartNumber = args.KartNumber,
                            PersistentAssignment = persistentAssignment
                        });
                    }
                    else
                    {
                        _messenger.Send(new ConfirmedResultChanged
                        {
                            SessionId = session.Id
                        });
                    }


                    // Announce the cleared kart number of each displaced competitor
                    foreach (var c in removedCompetitors)
                    {
                        // removedCompetitors is filled only on the not-started path, so after the
                        // start this loop sends nothing. KartNumber is read after ClearKartNumber,
                        // so the message carries the cleared value.
                        _messenger.Send(new TxMappedKartAssigned
                        {
                            SessionId = session.Id,
                            EventCompetitorId = c.EventCompetitor.Id,
                            RaceCompetitorId = c.Id,
                            KartNumber = c.KartNumber,
                            PersistentAssignment = persistentAssignment
                        });
                    }

                    if (session.Event.RetainKartAcrossSessions)
                    {
                        // Also update the event competitor, that we've set the kart number
                        var eci = raceCompetitor.EventCompetitor.ToEventCompetitorInfo(session.Event.NumberDisplayMode);
                        eci.CanDelete = false;
                        _messenger.Send(new CompetitorUpdated
                        {
                            EventId = session.Event.Id,
                            OriginalEventCompetitorId = raceCompetitor.EventCompetitorId,
                            Competitor = eci
                        });

                        // Displaced competitors with no event competitor are skipped.
                        foreach (var rc in removedCompetitors.Where(x => x.EventCompetitor != null))
                        {
                            _messenger.Send(new CompetitorUpdated
                            {
                                EventId = session.Event.Id,
                                OriginalEventCompetitorId = rc.EventCompetitorId,
                                Competitor = rc.EventCompetitor.ToEventCompetitorInfo(session.Event.NumberDisplayMode)
                            });
                        }
                    }

                    // PassingsUpdated is sent only when the assignment actually moved passings.
                    if (assignResult.Item1.Any())
                    {
                        _messenger.Send(new PassingsUpdated
                        {
                            SessionId = session.Id,
                            Passings = assignResult.Item1.Select(p => p.ToPassingInfo()).ToArray()
                        });
                    }

                    // Sent at the end of every database path that succeeds, naming only the
                    // requesting competitor.
                    _messenger.Send(new KartAssignmentChangedMessage()
                    {
                        SessionId = args.SessionId,
                        UseTxMap = true,
                        RaceCompetitorIds = new[] { args.RaceCompetitorId }
                    });
                }
            }


            // Both the engine path and the database path end here with a success response.
            return this.Success(new AssignKartFromTxMapArgs.Response());
        }

        /// <summary>
        /// Disposes the injected session, which this instance owns.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
        }
    }
}
