/*
 * Sets the status of a batch of passings in one session, either through the live timing engine or
 * directly in stored data. When the engine's current race is that session, the ids and status are
 * handed to the engine, and nothing is written or broadcast here. Otherwise, a single transaction
 * loads the session and selected passings, changes their state, saves them and recalculates the
 * result. It then sends ConfirmedResultChanged, plus LapsChanged and PassingsUpdated when there is
 * something to report.
 */
using System;
using System.Collections.Generic;
using ObriNoService.Extensions;
using RaceManagement.Timing.Engine;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Enums;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class UpdateMultipleLapStatesImpl : CommandImplBase<UpdateMultipleLapStatesArgs, UpdateMultipleLapStatesArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateMultipleLapStatesImpl(ITimingEngine timingEngine, ISession nhSession, IMessenger messenger)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateMultipleLapStatesArgs.Response Execute(UpdateMultipleLapStatesArgs args)
        {
            // The contract status is converted to the engine's PassingStatus once and used on both
            // paths.
            var newStatus = args.NewStatus.ToPassingStatus();
            List<Passing> passings = new List<Passing>();

            // The Race null check keeps the comparison from failing when the engine has no race
            // loaded.
            if (_timingEngine.Race != null && _timingEngine.Race.Id == args.SessionId)
            {
                _timingEngine.SetPassingState(args.LapPassingIds, newStatus);
            }
            else
            {
                using (var tx = _nhSession.BeginTransactionEx())
                {
                    var ses = _nhSession.Get<Session>(args.SessionId);
                    if (ses is null)
                    {
                        throw new Exception($"Session {args.SessionId} not found");
                    }
                    
                    // The set makes a lap touched by several passings appear only once in
                    // LapsChanged.
                    var recalculateLaps = new HashSet<Lap>();
                    var numberOfSectors = 0;
                    
                    var selectedPassings = ses.GetPassings(args.LapPassingIds).ToList();
                    // When none of the ids yield passings, nothing changes. The transaction still
                    // commits and ConfirmedResultChanged is still sent.
                    if (selectedPassings.Any())
                    {
                        var (changes, changedLaps) = ses.SetPassingState(selectedPassings, newStatus);
                        passings = changes.ToList();
                        recalculateLaps.AddRange(changedLaps);
                        
                        // SetPassingState returns the changed passings, and each is saved
                        // explicitly before the result is recalculated from the new states.
                        foreach (var passing in passings)
                        {
                            _nhSession.SaveOrUpdate(passing);
                        }
                        
                        ses.RecalculateResult(false);
                        
                        // The sector count is the highest SectorTimes count among competitors in
                        // the first ten session laps. For example, counts 3, 4 and 2 give 4. It
                        // stays 0 when there are no laps, and it sizes the lap DTOs built below.
                        numberOfSectors = ses.GetSessionLaps(false)
                            .Take(10)
                            .SelectMany(l => l.Competitors)
                            .Select(l => l.SectorTimes.Count)
                            .Select(x => x).OrderByDescending(num => num).FirstOrDefault();
                    }

                    tx.Commit();
                    
                    // This message is always sent on the stored-data path, and only after commit.
                    _messenger.Send(new ConfirmedResultChanged
                    {
                        SessionId = args.SessionId
                    });

                    // LapsChanged is sent only when SetPassingState reported changed laps.
                    if (recalculateLaps.Any())
                    {
                        _messenger.Send(new LapsChanged
                        {
                            SessionId = ses.Id,
                            ChangedLaps = recalculateLaps.Select(x => x.ToLapInfo(numberOfSectors, ses.ChequeredFlagTimestamp, ses)).ToArray(),
                            MaxSequence = ses.MaxLapSequence(),
                        });
                    }

                    if (passings.Any())
                    {
                        _messenger.Send(new PassingsUpdated
                        {
                            SessionId = args.SessionId,
                            Passings = passings.Select(p => p.ToPassingInfo(false)).ToArray()
                        });
                    }
                }
            }

            return Success(new UpdateMultipleLapStatesArgs.Response());
        }

        /// <summary>
        /// Only the session is disposed here; the timing engine is left alone.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            
            base.Dispose();
        }
    }
}
