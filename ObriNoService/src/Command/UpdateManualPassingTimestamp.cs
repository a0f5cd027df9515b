/*
 * Changes the timestamp of a manual passing for one race competitor in a session. For the engine's
 * live race, the session, competitor, passing id and timestamp go to the timing engine. Otherwise
 * the stored session applies the change and returns the affected passings and laps. These are
 * saved, the result recalculated and the transaction committed. Notifications then follow,
 * depending on race status and changed laps.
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
    public class UpdateManualPassingTimestamp : CommandBase<UpdateManualPassingTimestampArgs,
        UpdateManualPassingTimestampArgs.Response, UpdateManualPassingTimestampImpl>
    {
        public override string Name
        {
            get { return UpdateManualPassingTimestampArgs.Command; }
        }
    }

    public class UpdateManualPassingTimestampImpl : CommandImplBase<Contracts.Command.UpdateManualPassingTimestampArgs,
        Contracts.Command.UpdateManualPassingTimestampArgs.Response>
    {
        private readonly IMessenger                _messenger;
        private readonly ISession                  _nhSession;
        private readonly ITimingEngine _timingEngine;

        public UpdateManualPassingTimestampImpl(
            ISession nhSession,
            IMessenger messenger,
            ITimingEngine timingEngine)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingEngine = timingEngine;
        }

        public override UpdateManualPassingTimestampArgs.Response Execute(UpdateManualPassingTimestampArgs args)
        {
            // An id match with the engine's running race sends the change to the engine instead of
            // the database.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                _timingEngine.UpdateManualPassingTimestamp(args.SessionId, args.RaceCompetitorId, args.LapPassingId, args.TimeStamp);
            }
            else
            {
                using (var t = _nhSession.BeginTransactionEx())
                {
                    var ses = _nhSession.Get<Session>(args.SessionId);
                    // guard:
                    if (ses == null)
                    {
                        throw new Exception($"Session {args.SessionId} not found");
                    }

                    // The model applies the new timestamp and returns the passings to persist and
                    // the laps whose times changed.
                    var (passings, changedLaps) = ses.UpdateManualPassingTimestamp(args.RaceCompetitorId, args.LapPassingId, args.TimeStamp);
                    foreach (var p in passings)
                        _nhSession.Save(p);
                    ses.RecalculateResult(false);
                    // Committed before any message, so a failed commit sends nothing.
                    t.Commit();

                    // While the session is still InProgress no confirmed-result message is sent;
                    // any other status sends it.
                    if (ses.Status != RaceStatus.InProgress)
                    {
                        _messenger.Send(new ConfirmedResultChanged
                        {
                            SessionId = args.SessionId
                        });
                    }

                    if (changedLaps.Any())
                    {
                        // Largest sector count among competitor entries of at most the first ten
                        // changed laps; entries with 3 and 1 sectors give 3.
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

            return Success(new UpdateManualPassingTimestampArgs.Response());
        }

        public override void Dispose()
        {
            // Closes the session this Impl was given.
            _nhSession.Dispose();
        }
    }
}
