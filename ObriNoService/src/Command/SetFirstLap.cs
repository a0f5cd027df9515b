/*
 * Makes a chosen passing the first lap of a session and recomputes what depends on it. When the
 * timing engine holds that session as its live race, the engine makes the change. Otherwise the
 * stored session is loaded and changed in one transaction, and its result is recalculated when
 * needed. After commit, four notifications report the changed results, the renumbered passings and
 * the affected laps. The response carries only the success flag.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class SetFirstLap : CommandBase<SetFirstLapArgs, SetFirstLapArgs.Response, SetFirstLapImpl>
    {
        #region Overrides of CommandBase<SetFirstLapArgs,SetFirstLapArgs.Response,SetFirstLapImpl>

        public override string Name => SetFirstLapArgs.Command;

        #endregion
    }

    public class SetFirstLapImpl : CommandImplBase<SetFirstLapArgs, SetFirstLapArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly ITimingEngine _timingEngine;
        private readonly IMessenger _messenger;

        public SetFirstLapImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
        }

        #region Overrides of CommandImplBase<SetFirstLapArgs,SetFirstLapArgs.Response>

        public override SetFirstLapArgs.Response Execute(SetFirstLapArgs args)
        {
            bool success;
            // Only a live race whose Id equals the requested session goes to the engine; any other
            // session, or the case of no live race, takes the database path.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                success = _timingEngine.SetFirstPassing(args.SessionId, args.PassingId);
            }
            else
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    var session = _nhSession.Get<RaceManagement.Core.Model.Session>(args.SessionId);
                    if (session == null)
                    {
                        throw new Exception($"Session {args.SessionId} not found");
                    }

                    var passing = session.GetPassing(args.PassingId);
                    if (passing == null)
                    {
                        throw new Exception($"Passing {args.PassingId} not found");
                    }

                    // SetFirstPassing returns the passings that were renumbered and the laps
                    // affected, and both are reused for the notifications below.
                    var (renumbered, affectedLaps) = session.SetFirstPassing(passing);
                    // Results are recalculated for a finished session or one that already has
                    // confirmed results; the flag passed tells RecalculateResult whether the
                    // session is finished.
                    if (session.Status == RaceStatus.Finished ||
                        session.ConfirmedResults != null && session.ConfirmedResults.Any())
                    {
                        session.RecalculateResult(session.Status == RaceStatus.Finished);
                    }

                    // This is the largest sector time count among competitors in the first ten
                    // affected laps, or 0 when there are none. For example, counts of 3, 4 and 3
                    // give 4, which is used to shape every lap sent in LapsChanged.
                    var numberOfSectors = affectedLaps.Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault(); 
                    // Choosing a first lap in a session in progress sets it to InProgress again.
                    if (session.Status == RaceStatus.InProgress)
                    {
                        session.ChangeStatus(RaceStatus.InProgress);
                    }
                    tx.Commit();

                    success = true;

                    // A null or zero ChampRound means the session is not a championship round.
                    var isChampRound = session.ChampRound.HasValue && session.ChampRound.Value > 0;
                    // These messages are sent after Commit but still inside the using block.
                    _messenger.Send(new ConfirmedResultChanged()
                    {
                        EventId = session.Event.Id, SessionId = session.Id, IsChampRound = isChampRound
                    });
                    // Provisional follows IsOwnerDriver for the session, and Source names this
                    // command as the origin of the save.
                    _messenger.Send(new SessionResultSavedMessage()
                    {
                        EventId = session.Event.Id,
                        SessionId = args.SessionId,
                        Provisional = session.IsOwnerDriver(),
                        IsChampRound = isChampRound,
                        Source = "SetFirstLap",
                    });

                    _messenger.Send(new PassingsUpdated()
                    {
                        SessionId = session.Id,
                        Passings = renumbered.Select(p => p.ToPassingInfo()).ToArray()
                    });
                    _messenger.Send(new LapsChanged()
                    {
                        SessionId = session.Id,
                        ChangedLaps = affectedLaps.Select(l =>
                            l.ToLapInfo(numberOfSectors, session.ChequeredFlagTimestamp, session)).ToArray(),
                        MaxSequence = session.MaxLapSequence()
                    });
                }
            }

            return new SetFirstLapArgs.Response()
            {
                Success = success
            };
        }

        #endregion
    }
}
