/*
 * Changes the status of one passing in a race session. If the timing engine currently holds that
 * session, the change goes to the engine and nothing else is done here. Otherwise the stored
 * session is loaded in a transaction, the passing's state is set, the passings it changed are
 * saved and the result is recalculated. After the commit, change notifications are sent for the
 * result, the affected laps and the updated passings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using NHibernate;
using LapInfo = ObriNoService.Contracts.Dto.LapInfo;

namespace ObriNoService.Command;

public class UpdatePassingStatusImpl :
  CommandImplBase<UpdatePassingStatusArgs, UpdatePassingStatusArgs.Response>
{
  private readonly ITimingEngine _timingEngine;
  private readonly ISession _nhSession;
  private readonly IMessenger _messenger;

  public UpdatePassingStatusImpl(ITimingEngine timingEngine, ISession nhSession, IMessenger messenger)
  {
    _timingEngine = timingEngine;
    _nhSession = nhSession;
    _messenger = messenger;
  }

  public override UpdatePassingStatusArgs.Response Execute(UpdatePassingStatusArgs args)
  {
    PassingStatus newStatus = args.NewStatus.ToPassingStatus();
    List<Passing> updatedPassings = [];
    // A live race is matched by id. Any other session, including when no race is loaded, takes the
    // stored-data path below.
    if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
    {
      // In this branch no notifications are sent and no entities are saved by this method.
      _timingEngine.SetPassingState([args.PassingId], newStatus);
    }
    else
    {
      using (ITransaction transaction = this._nhSession.BeginTransactionEx())
      {
        Session session = this._nhSession.Get<Session>(args.SessionId);
        // Throwing inside the using block disposes the transaction without a commit.
        if (session == null)
          throw new Exception(string.Format("Session {0} not found", args.SessionId));
        HashSet<Lap> lapSet = [];
        int sectors = 0;
        // If the passing id is not in the session, nothing is changed, but the commit and
        // ConfirmedResultChanged below still happen.
        Passing passing = session.GetPassing(args.PassingId);
        if (passing != null)
        {
          (IEnumerable<Passing> passings, IReadOnlyCollection<Lap> laps) = session.SetPassingState(new Passing[1]
          {
            passing
          }, newStatus);
          updatedPassings.AddRange(passings);
          foreach (Passing updatedPassing in updatedPassings)
            this._nhSession.SaveOrUpdate(updatedPassing);
          session.RecalculateResult();
          // The sector count is the highest number of sector times found in any competitor lap of
          // the first 10 session laps, or 0 when there are none. For example, counts 3, 2 and 3
          // give 3.
          sectors = session.GetSessionLaps().Take<Lap>(10).SelectMany<Lap, CompetitorLap>(l => l.Competitors).Select<CompetitorLap, int>(l => l.SectorTimes.Count).OrderByDescending<int, int>(x => x).FirstOrDefault<int>();
          lapSet.AddRange<Lap>(laps);
        }
        // The commit comes before any message, so listeners that reload data see the new state.
        transaction.Commit();
        this._messenger.Send<ConfirmedResultChanged>(new ConfirmedResultChanged()
        {
          SessionId = args.SessionId
        });
        // LapsChanged is only sent when the state change touched at least one lap.
        if (lapSet.Any<Lap>())
          this._messenger.Send<LapsChanged>(new LapsChanged()
          {
            SessionId = session.Id,
            ChangedLaps = lapSet.Select<Lap, LapInfo>(x => x.ToLapInfo(sectors, session.ChequeredFlagTimestamp, session)).ToArray<LapInfo>(),
            MaxSequence = session.MaxLapSequence()
          });
        if (updatedPassings.Any<Passing>())
          this._messenger.Send<PassingsUpdated>(new PassingsUpdated()
          {
            SessionId = args.SessionId,
            Passings = updatedPassings.Select<Passing, PassingInfo>(p => p.ToPassingInfo()).ToArray<PassingInfo>()
          });
      }
    }
    return this.Success(new UpdatePassingStatusArgs.Response());
  }

  /// <summary>
  /// The NHibernate session is disposed with the command.
  /// </summary>
  public override void Dispose()
  {
    this._nhSession.Dispose();
    base.Dispose();
  }
}
