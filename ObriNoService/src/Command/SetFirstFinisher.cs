/*
 * Marks a passing as the first finisher of a session. If the session is the timing engine's
 * current race, the engine handles the change. Otherwise the session is loaded and changed in a
 * transaction, its result is recalculated when results are confirmed, and four messages are sent
 * after the commit. A missing session or passing throws an exception, and the database path
 * reports success as true.
 */
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using System;
using System.Linq;
using ObriNo.Core;

namespace ObriNoService.Command
{
    public class SetFirstFinisher : CommandBase<SetFirstFinisherArgs, SetFirstFinisherArgs.Response, SetFirstFinisherImpl>
    {
        public override string Name => SetFirstFinisherArgs.Command;
    }

    public class SetFirstFinisherImpl : CommandImplBase<SetFirstFinisherArgs, SetFirstFinisherArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly ITimingEngine _timingEngine;
        private readonly IMessenger _messenger;

        public SetFirstFinisherImpl(ISession nhSession, ITimingEngine timingEngine, IMessenger messenger)
        {
            _nhSession = nhSession;
            _timingEngine = timingEngine;
            _messenger = messenger;
        }

        public override SetFirstFinisherArgs.Response Execute(SetFirstFinisherArgs args)
        {
            bool success;

            // The live race is handled in memory by the engine, so this database path is used only
            // for other sessions.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                success = _timingEngine.SetFirstFinisher(args.SessionId, args.PassingId);
            }
            else
            {
                using (var transaction = _nhSession.BeginTransactionEx())
                {
                    var ses = _nhSession.Get<Session>(args.SessionId);

                    if (ses == null)
                    {
                        throw new Exception($"Session {args.SessionId} not found");
                    }

                    var passing = ses.GetPassing(args.PassingId);

                    if (passing == null)
                    {
                        throw new Exception($"Passing {args.PassingId} not found");
                    }

                    // Returns the passings and laps affected by the change; both feed the
                    // PassingsUpdated and LapsChanged messages below.
                    var (foundPassings, allLaps) = ses.SetFirstFinisher(passing);

                    // && binds tighter than ||, so the null check guards Any. The argument passed
                    // to RecalculateResult tells whether the status is ResultConfirmed or whether
                    // there are only existing confirmed results.
                    if (ses.Status == RaceStatus.ResultConfirmed || ses.ConfirmedResults != null && ses.ConfirmedResults.Any())
                    {
                        ses.RecalculateResult(ses.Status == RaceStatus.ResultConfirmed);
                    }

                    // Gives the largest sector-time count among the competitors of the first 10
                    // laps, or 0 when there are no laps. Example: counts of 3, 4 and 4 give 4.
                    // This value sizes the lap info in LapsChanged.
                    var numberOfSectors = allLaps.Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();

                    // A session in progress is set to InProgress again once a finisher exists.
                    if (ses.Status == RaceStatus.InProgress)
                    {
                        ses.ChangeStatus(RaceStatus.InProgress);
                    }

                    transaction.Commit();
                    success = true;

                    // The session counts as a championship round only when ChampRound has a value
                    // greater than 0.
                    var isChampRound = ses.ChampRound.HasValue && ses.ChampRound.Value > 0;

                    // These messages are sent inside the using block but after the commit, so a
                    // failure before the commit sends none of them.
                    _messenger.Send(new ConfirmedResultChanged
                    {
                        EventId = ses.Event.Id,
                        SessionId = ses.Id,
                        IsChampRound = isChampRound
                    });

                    // The result is marked provisional when the session is an owner-driver
                    // session.
                    _messenger.Send(new SessionResultSavedMessage
                    {
                        Source = "SetFirstLap",
                        EventId = ses.Event.Id,
                        SessionId = args.SessionId,
                        Provisional = ses.IsOwnerDriver(),
                        IsChampRound = isChampRound
                    });

                    _messenger.Send(new PassingsUpdated
                    {
                        SessionId = ses.Id,
                        Passings = foundPassings.Select(p => p.ToPassingInfo(false)).ToArray()
                    });

                    _messenger.Send(new LapsChanged
                    {
                        SessionId = ses.Id,
                        ChangedLaps = allLaps.Select(l => l.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray(),
                        MaxSequence = ses.MaxLapSequence()
                    });
                }
            }

            return new SetFirstFinisherArgs.Response
            {
                Success = success
            };
        }
    }
}
