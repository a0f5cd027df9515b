/*
 * Recomputes a finished session's result and broadcasts the change. Inside a transaction,
 * RecalculateResultImpl loads the session with its passings and refuses sessions that are still
 * running. It then recalculates, converts the confirmed results to DTOs using kart transponder and
 * optional transponder-map lookups, marks any amendment and commits. The values needed afterwards
 * are copied out inside the transaction block, and three messages are sent only after the commit.
 */
using System;
using System.Linq;
using RaceManagement.Core.Extensions;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Penalties;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model.Maintenance;
using ObriNo.Core.Extensions;
using Newtonsoft.Json.Linq;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Notification;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
  public class RecalculateResult : CommandBase<RecalculateResultArgs, RecalculateResultArgs.Response, RecalculateResultImpl>
  {
    public override string Name => RecalculateResultArgs.Command;

    public RecalculateResult()
    {
    }
  }

  public class RecalculateResultImpl : CommandImplBase<RecalculateResultArgs, RecalculateResultArgs.Response>
  {
    private readonly ISession _nhSession;

    private readonly ITimingEngine _timingEngine;
    private readonly ObriNo.Core.IMessenger _messenger;

    public RecalculateResultImpl(ISession nhSession, ITimingEngine timingEngine, ObriNo.Core.IMessenger messenger)
    {
      _nhSession = nhSession;
      _timingEngine = timingEngine;
      _messenger = messenger;
    }

    public override RecalculateResultArgs.Response Execute(RecalculateResultArgs args)
    {
      ConfirmedResultInfo[] result;
      int eventId, sessionId;
      bool isOwnerDriver = false;

      bool isChampRound = false;

      using (var tx = _nhSession.BeginTransactionEx(additionalInfo: new[] { $"sid:{args.SessionId}" }))
      {
        var session = new NhSessionWrapper(_nhSession).LoadSessionWithPassings(args.SessionId);
        if (session == null)
        {
          throw new Exception($"Session {args.SessionId} not found");
        }
        // In progress is always refused; red flag is refused only when this session is the race
        // the timing engine currently holds, so a red-flagged session not loaded in the engine can
        // be recalculated.
        if (session.Status == RaceStatus.InProgress || (session.Status == RaceStatus.RedFlag && _timingEngine.Race != null && _timingEngine.Race.Id == session.Id))
        {
          throw new Exception($"Session {args.SessionId} is not finished");
        }

        // Non-archived karts are grouped by transponder number, so one number can map to several
        // karts; Distinct removes duplicate rows that the fetch joins can produce.
        var transpondersToCompetitorNumbers = _nhSession.Query<Kart>().Where(k => !k.Archived)
                                               .Fetch(k => k.Class)
                                               .Fetch(k => k.TransponderLog)
                                               .Distinct()
                                               .ToLookup(x => x.TransponderNumber);

        // With the transponder map enabled, each transponder id maps to the kart number of its
        // first map entry; otherwise an empty dictionary is passed, so no mapping applies.
        var transponderMap = session.Event.UseTransponderMap ? _nhSession.QueryOver<TransponderMap>()
          .List().ToLookup(x => x.TransponderId).ToDictionary(x => x.Key, x => x.Select(m => m.KartNumber).FirstOrDefault())
          : new System.Collections.Generic.Dictionary<int, string>();

        session.RecalculateResult(true);
        // Penalties are grouped by competitor id, results are not filtered, and they are split by
        // class when the session's grid is.
        result = session.ConfirmedResults.ToConfirmedResultInfo(
           session.Penalties.ToLookup(p => p.Competitor.Id).ToDictionary(x => x.Key, x => x.AsEnumerable()),
           transpondersToCompetitorNumbers,
           transponderMap,
           filterResults: false,
           splitByClass: session.SplitGridByClass,
           gridType: session.Track.GridType, numberDisplayMode: session.Event.NumberDisplayMode);

      // Once amended, a session stays marked as amended; a later call with Amended false does not
      // clear the flag.
      session.ResultAmended = session.ResultAmended || args.Amended;
      isChampRound = session.ChampRound.HasValue && session.ChampRound.Value > 0;

        tx.Commit();
        // The ids and the owner-driver flag are copied out here because the session object is
        // scoped to this block and the messages below need them.
        eventId = session.Event.Id;
        sessionId = session.Id;
        isOwnerDriver = session.IsOwnerDriver();
      }

      // send Messages out of transaction collision
      _messenger.Send(new SessionUpdated() { SessionId = args.SessionId, EventId = eventId, ConfirmedResultChanged = true });

      _messenger.Send(new ConfirmedResultChanged() { EventId = eventId, SessionId = sessionId, IsChampRound = isChampRound });

      // For owner-driver sessions, the saved-result message is marked provisional.
      var provisionalMessage = new SessionResultSavedMessage() { Source = "RecalculateResult", EventId = eventId, SessionId = args.SessionId, Provisional = isOwnerDriver, IsChampRound = isChampRound };

      _messenger.Send(provisionalMessage);

      return Success(new RecalculateResultArgs.Response()
      {
        Result = result
      });
    }

    /// <summary>
    /// The writable session is disposed with the implementation.
    /// </summary>
    public override void Dispose()
    {
      _nhSession.Dispose();
      base.Dispose();
    }
  }

}
