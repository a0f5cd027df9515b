/*
 * Records a manually entered passing for a session by one of two paths. When the session is the
 * one currently loaded in the timing engine, the engine adds the passing and reports success and
 * the new id. Otherwise the stored session is loaded with its passings, and the passing takes a
 * status and loop from the existing laps. It is then added to the session, saved and committed,
 * and a LapsChanged message is sent when any laps changed. Either path returns a success flag and
 * the new passing id.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using Session = RaceManagement.Core.Model.Session;

namespace ObriNoService.Command
{
    public class AddManualPassing : CommandBase<AddManualPassingArgs, AddManualPassingArgs.Response, AddManualPassingImpl>
    {
        public override string Name
        {
            get { return AddManualPassingArgs.Command; }
        }
    }

    public class AddManualPassingImpl : CommandImplBase<AddManualPassingArgs, AddManualPassingArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        private readonly NHibernate.ISession _nhSession;
        private readonly ObriNo.Core.IMessenger _messenger;

        public AddManualPassingImpl(ITimingEngine timingEngine, NHibernate.ISession nhSession, ObriNo.Core.IMessenger messenger)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddManualPassingArgs.Response Execute(AddManualPassingArgs args)
        {
            var sessionId = args.SessionId;
            long passingId = 0;
            bool success;
            // Live path: the running race is matched by id, and the timestamp is passed through as
            // given, possibly null.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == sessionId)
            {
                var resultTask = _timingEngine.AddManualPassing(sessionId, args.RaceCompetitorId, args.TimeStamp);
                // The engine call is a task whose result is a tuple of success flag and new
                // passing id.
                resultTask.Wait(TimeSpan.FromSeconds(30));
                (success, passingId) = resultTask.Result;
            }
            else
            {
                // The stored path needs an explicit time because the lap lookup, the raw timestamp
                // and the status below are all built from it.
                if (args.TimeStamp == null)
                    throw new Exception($"AddManualPassing cannot be called for a finished session without a timestamp (SessionId: {args.SessionId}, current session: {_timingEngine.Race?.Id})");
                
                using var transaction = _nhSession.BeginTransactionEx();
                var nhSessionWrapper = new NhSessionWrapper(_nhSession);
                var session = nhSessionWrapper.LoadSessionWithPassings(args.SessionId);
                if (session == null)
                    throw new Exception($"Session {args.SessionId} not found");

                var existingLaps = session.GetSessionLaps(false);

                // The new passing takes the status of the last lap at or before its time; one
                // earlier than every lap takes the first lap's status, and one in a session with
                // no laps yet is valid.
                var previousLap = existingLaps.LastOrDefault(l => l.LeaderRaceTimestamp <= args.TimeStamp!.Value);
                if (previousLap == null && existingLaps.Count > 0 && existingLaps.First().LeaderRaceTimestamp > args.TimeStamp!.Value)
                    previousLap = existingLaps.First();
                
                // The loop is taken from the first stored passing that has an end, so the manual
                // one is recorded on the same loop; with no laps yet it is the first finish loop.
                var loop = existingLaps.SelectMany(l => l.Competitors).Where(x => x.EndPassing != null).Select(x => x.EndPassing!.Loop).FirstOrDefault()
                           ?? _nhSession.Query<Loop>().ToList().FirstOrDefault(l => l.IsFinish);
                var passingStatus = previousLap?.Status.ToPassingStatus() ?? PassingStatus.Valid;
                // The raw timestamp is built from the request's LongValue, and the passing is
                // marked as manually sourced.
                var newPassing = Passing.Create(loop!, 0, new RawTimeStamp(args.TimeStamp!.Value.LongValue), 0, 0, session, null, passingStatus, PassingSource.Manual);
                // AddPassing returns the passings it created or changed, which are saved next, and
                // the laps it updated, which feed the notification.
                var (newPassings, _, _, updatedLaps) = session.AddPassing(newPassing, TimeStamp.Zero, ClockStartMode.StartRaceClockClicked);
                _nhSession.Save(newPassing);
                foreach (var passing in newPassings)
                {
                    _nhSession.SaveOrUpdate(passing);
                }
                transaction.Commit();
                passingId = newPassing.Id;
                
                // The sector count for the lap infos is the largest sector-time count among
                // competitors in the first ten laps, or 0 with no laps; counts of 3, 4 and 4 give
                // 4.
                var numberOfSectors = existingLaps.Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                if (updatedLaps.Any())
                {
                    _messenger.Send(new LapsChanged
                    {
                        SessionId = session.Id,
                        ChangedLaps = updatedLaps.Select(x => x.ToLapInfo(numberOfSectors, session.ChequeredFlagTimestamp, session)).ToArray(),
                        MaxSequence = session.MaxLapSequence()
                    });
                }
                // This path reports success unconditionally; its failures surface as exceptions
                // instead.
                success = true;
            }
            return new AddManualPassingArgs.Response
            {
                Success = success,
                NewPassingId = passingId
            };
        }
    }
}
