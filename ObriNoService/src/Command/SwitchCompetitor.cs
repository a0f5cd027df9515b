/*
 * Reassigns a race competitor entry in a session to a different event competitor. For the engine's
 * live race, the ids are handed to the timing engine. Otherwise the session is loaded with its
 * competitors, and the entry and the new event competitor are checked to exist. The model then
 * performs the switch and returns the changed entry, passings and laps. These are persisted, the
 * result recalculated and the transaction committed before notifications are sent.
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
public class SwitchCompetitor : CommandBase<SwitchCompetitorArgs,
    SwitchCompetitorArgs.Response, SwitchCompetitorImpl>
{
    public override string Name
    {
        get { return SwitchCompetitorArgs.Command; }
    }
}

public class
    SwitchCompetitorImpl : CommandImplBase<Contracts.Command.SwitchCompetitorArgs,
        Contracts.Command.SwitchCompetitorArgs.Response>
{
    private readonly ISession                  _nhSession;
    private readonly IMessenger                _messenger;
    private readonly RaceManagement.Timing.Engine.ITimingEngine _timingEngine;

    public SwitchCompetitorImpl(
        ISession nhSession,
        IMessenger messenger,
        RaceManagement.Timing.Engine.ITimingEngine timingEngine)
    {
        _nhSession = nhSession;
        _messenger = messenger;
        _timingEngine = timingEngine;
    }

    public override SwitchCompetitorArgs.Response Execute(SwitchCompetitorArgs args)
    {
        // Only when the engine's running race is this session; otherwise the stored session is
        // changed directly.
        if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
        {
            _timingEngine.SwitchCompetitor(args.CurrentRaceCompetitorId, args.NewEventCompetitorId);
        }
        else
        {
            using (var t = _nhSession.BeginTransactionEx())
            {
                var ses = _nhSession.GetSessionWithCompetitors(args.SessionId, args.EventId);

                // guard:
                if (ses == null)
                {
                    throw new Exception($"Session {args.SessionId} not found");
                }

                // The entry must belong to this session; an id from another session throws here.
                var raceCompetitor = ses.RaceCompetitors.FirstOrDefault(x => x.Id == args.CurrentRaceCompetitorId);

                // guard:
                if (raceCompetitor == null)
                {
                    throw new Exception($"RaceCompetitor {args.CurrentRaceCompetitorId} not found in session {args.SessionId}");
                }

                // Searched in the session's own event rather than by args.EventId, so the new
                // competitor must be registered for that event.
                var eventCompetitor = ses.Event.EventCompetitors.FirstOrDefault(x => x.Id == args.NewEventCompetitorId);

                // guard:
                if (eventCompetitor == null)
                {
                    throw new Exception($"EventCompetitor {args.NewEventCompetitorId} not found in event {ses.Event.Id}");
                }

                // The model returns the updated entry plus the passings and laps whose data
                // changed.
                var (raceCmp, passings, changedLaps) = ses.SwitchCompetitor(raceCompetitor, eventCompetitor);

                _nhSession.SaveOrUpdate(raceCmp);
                foreach (var p in passings)
                    _nhSession.Update(p);
                // Recalculated before the commit so the new assignment is reflected in the stored
                // result.
                ses.RecalculateResult(false);
                t.Commit();

                // Sent after every switch in this branch; the other two messages depend on what
                // changed.
                _messenger.Send(new ConfirmedResultChanged
                {
                    SessionId = args.SessionId
                });

                if (passings.Any())
                {
                    _messenger.Send(new PassingsUpdated()
                    {
                        SessionId = ses.Id,
                        Passings = passings.Select(p => p.ToPassingInfo()).ToArray()
                    });
                }

                if (changedLaps.Any())
                {
                    // Only the changed laps are sampled: up to ten of them, taking the largest
                    // sector count of any competitor entry, so entries with 4 and 2 sectors give
                    // 4.
                    int numberOfSectors = changedLaps.Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                    _messenger.Send(new LapsChanged
                    {
                        SessionId    = ses.Id,
                        ChangedLaps  = changedLaps.Select(l => l.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray(),
                        MaxSequence  = ses.MaxLapSequence()
                    });
                }
            }
        }
        
        return Success(new SwitchCompetitorArgs.Response());
    }

    public override void Dispose()
    {
        // The Impl owns the injected session and closes it before the base cleanup.
        _nhSession.Dispose();
        base.Dispose();
    }
}
}
