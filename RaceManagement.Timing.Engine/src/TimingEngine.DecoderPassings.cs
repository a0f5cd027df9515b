/*
 * Turns messages from the timing devices into race passings, aux inputs and competitor
 * assignments, and stores them. ConnectTimingDevices subscribes to each device stream, drops
 * events once the engine is disposed and handles the rest on _scheduler. Passings go through
 * DecoderProxyPassingReceived: assignment-loop reads go to AssignKart and all others to
 * ProcessPassing, and the device is then acknowledged. Aux messages go through AddAuxPassing,
 * which updates Race under _lock and stores the AuxInput through ExecuteTxn. ExecuteTxn runs all
 * of its database work under _dbLock on one shared stateless session, which it resolves lazily and
 * replaces after any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;
using NHibernate.Criterion;
using NHibernate.Util;

namespace RaceManagement.Timing.Engine
{
    public partial class TimingEngine : ITimingEngine, IDisposable
    {
        /// <summary>
        /// Every subscription is added to _disposables, so disposing the engine ends them all. Each
        /// stream is filtered on !_disposed, so events that arrive during disposal are dropped
        /// before they reach the scheduler.
        /// </summary>
        private void ConnectTimingDevices()
        {
            // The devices are initialized before any of their streams are subscribed.
            _timingDevices.Initialize();
            // Each passing arrives as a (device, record) pair. An error only gets logged, and
            // under Rx rules an errored stream delivers nothing more.
            _disposables.Add(_timingDevices.PassingReceived.Where(x => !_disposed).ObserveOn(_scheduler)
                .Subscribe(x => DecoderProxyPassingReceived(x.Item1, x.Item2),
                    e => _logger.Error("decoder.PassingReceived subscription errored", e),
                    () => _logger.Info("decoder.PassingReceived subscription completed")));

            _disposables.Add(_timingDevices.AuxMessageReceived.Where(x => !_disposed).ObserveOn(_scheduler)
                .Subscribe(x => DecoderAuxMessageReceived(x.Item1, x.Item2),
                    e => _logger.Error("decoder.AuxMessageReceived subscription errored", e),
                    () => _logger.Info("decoder.AuxMessageReceived subscription completed")));

            // A connection error becomes a warning tagged with the race id, or 0 when no race is
            // loaded.
            _disposables.Add(_timingDevices.ConnectionError.Where(x => !_disposed).ObserveOn(_scheduler)
                .Subscribe(
                    x => _warnings.OnNext(new TimingWarning(this.Race?.Id ?? 0, $"{x.Loop}: {x.Message}")),
                    e => _logger.Error("decoder.ConnectionError subscription errored", e),
                    () => _logger.Info("decoder.ConnectionError subscription completed")));

            // Track temperature comes only from finish-loop devices and is ignored while the
            // simulator is connected. The weather notification is raised only when the value
            // changes, and it reuses the current weather status.
            _disposables.Add(_timingDevices.DeviceStatusChanged
                .Where(x => !_disposed && !_simulatorConnected && x.TimingDevice.Loop.IsFinish)
                .ObserveOn(_scheduler)
                .Subscribe(x =>
                {
                    if (_trackTemp != x.TrackTemperature)
                    {
                        _trackTemp = x.TrackTemperature;
                        OnWeatherChanged(Race?.Id ?? 0, _currentWeatherStatus);
                    }
                }));

            // A hardware start trigger starts the race clock at the device timestamp, passing -1
            // as the race id when no race is loaded.
            _disposables.Add(_timingDevices.StartTrigger.Where(x => !_disposed).ObserveOn(_scheduler)
                .Subscribe(timeStamp =>
                {
                    _logger.Info($"Start trigger received [{timeStamp}]");
                    StartRaceClock(Race?.Id ?? -1, timeStamp);
                }));
        }

        /// <summary>
        /// The aux message is recorded first and acknowledged afterwards. The device is
        /// acknowledged even when AddAuxPassing returns null because no race is loaded.
        /// </summary>
        private void DecoderAuxMessageReceived(ITimingDevice device, AuxMessage auxMessage)
        {
            using (_instrumentation.Instrument())
            {
                this.AddAuxPassing(auxMessage.Loop, auxMessage.PassingNumber, auxMessage.Channel.ToAuxInputType(),
                    auxMessage.Timestamp, auxMessage.Time, Race, auxMessage.Gps, auxMessage.Utc, auxMessage.IsResend,
                    auxMessage.Flags, auxMessage.Info);
            }

            device.AcknowledgePassing();
        }

        /// <summary>
        /// Builds an AuxInput that captures the current yellow-flag state, lets the race match it
        /// against passings, then stores it and notifies listeners. Returns null and records
        /// nothing when no race is loaded.
        /// </summary>
        private AuxInput AddAuxPassing(Loop loop, int passingNumber, AuxInputType inputType,
            RawTimeStamp timestamp, DateTime time, Session session, bool timeSyncd, bool isUtc, bool isResend,
            AuxInputFlag flags, int info)
        {
            lock (_lock)
            {
                if (Race == null)
                    return null;

                var auxChannel = new AuxInput
                {
                    Loop = loop,
                    PassingNumber = passingNumber,
                    Channel = inputType,
                    RawTimestamp = timestamp,
                    Time = time,
                    Session = session,
                    TimeSync = timeSyncd,
                    Utc = isUtc,
                    IsResend = isResend,
                    IsYellowFlag = _yellowFlag,
                    Flags = flags,
                    Info = info
                };

                // The race matches the input using the photocell threshold. This may create a new
                // passing and may change laps, and both are returned for the follow-up steps
                // below.
                var (execInput, newPassing, newLaps) = Race.AddAuxInput(auxChannel, _settings.PhotocellMatchThreshold);

                if (newPassing != null)
                {
                    // A passing created from the aux input goes through the normal passing update
                    // as a one-element batch.
                    UpdatePassings(new[] { newPassing }, null, null);
                }

                // Storage happens after the race has processed the input. An Id of 0 here means
                // the row is inserted rather than updated.
                UpdateAuxInput(auxChannel);

                // Subscribers hear about the aux input before the lap-change notification that
                // follows.
                _auxInputAdded.OnNext(auxChannel);

                NotifyLapsChanged(newLaps);

                return auxChannel;
            }
        }

        /// <summary>
        /// Runs an action in a committed transaction and retries on any exception. attempt starts
        /// at 0 and a retry happens while attempt &lt; maxAttempts, so the default of 3 allows four
        /// tries. Failures on attempts 0, 1 and 2 retry, and a failure on attempt 3 rethrows to the
        /// caller.
        /// </summary>
        private T ExecuteTxn<T>(Func<IStatelessSession, T> action, Func<string> errorLogMsg = null, int maxAttempts = 3, [CallerMemberName] string callerMethod = null)
        {
            bool retry;

            int attempt = 0;

            do
            {
                // _dbLock serializes every use of the single shared _passingSession across
                // callers.
                lock (_dbLock)
                {
                    try
                    {
                        // The session is resolved on first use, and again after a failure because
                        // the catch block nulls it.
                        if (_passingSession == null)
                            _passingSession = _resolutionContext.Resolve<IStatelessSession>();

                        using (var tx = _passingSession.BeginTransactionEx("ExecuteTxn", "caller:" + callerMethod))
                        {
                            var r = action(_passingSession);

                            tx.Commit();

                            return r;
                        }
                    }
                    catch (Exception e)
                    {
                        // errorLogMsg is a delegate, so the message text is built only when a
                        // failure happens.
                        var msg = errorLogMsg != null ? errorLogMsg() : "Txn failed";

                        _logger.Error(msg, e);

                        // The failed session is disposed and dropped, so the next try starts on a
                        // fresh session.
                        _passingSession.SafeDispose();

                        _passingSession = null;

                        if (attempt < maxAttempts)
                        {
                            _logger.Warn($"{callerMethod} Transaction failed on attempt [{attempt + 1}], retrying....", e );

                            attempt++;

                            retry = true;
                        }
                        else
                        {
                            _logger.Error($"{callerMethod} Transaction failed on attempt [{attempt + 1}]", e );

                            throw;
                        }
                    }
                }

            } while (retry);

            return default;
        }

        /// <summary>
        /// An Id of 0 marks an input that has not been stored yet. Unit.Default satisfies the
        /// value-returning signature of ExecuteTxn.
        /// </summary>
        private void UpdateAuxInput(AuxInput auxInput)
        {
            using (_instrumentation.Instrument())
            {
                ExecuteTxn(ses =>
                {
                    if (auxInput.Id == 0)
                        ses.Insert(auxInput);
                    else
                        ses.Update(auxInput);

                    return Unit.Default;
                },
                errorLogMsg: () => $"Error updating AxuInput [id:{auxInput.Id}, chl:{auxInput.Channel}, ts:{auxInput.Timestamp}]");
            }
        }

        /// <summary>
        /// Returns the stored passing id. Assignment-loop reads return 0, and so do resend passings
        /// that are skipped.
        /// </summary>
        private long DecoderProxyPassingReceived(ITimingDevice device, PassingRecord passing)
        {
            bool acknowledge;
            long passingId;

            // Assignment loops only link a transponder to a competitor and never record a passing.
            if (passing.Loop.LoopType != LoopType.Assignment)
            {
                (acknowledge, passingId) = ProcessPassing(passing.Loop, passing);
            }
            else
            {
                (acknowledge, passingId) = AssignKart(passing);
            }

            // Acknowledgement depends on the returned flag, which both handlers shown here set to
            // true.
            if (acknowledge)
            {
                device.AcknowledgePassing();
            }

            return passingId;
        }

        /// <summary>
        /// Acts only when the event assigns karts on their first loop passing. It reads the
        /// transponder's current mapping and can create one.
        /// </summary>
        private (bool, long) AssignKart(PassingRecord passing)
        {
            if (Event != null)
            {
                if (Event.KartAssignmentType == KartAssignmentType.FirstLoopPassing)
                {
                    var tx = passing.TransponderNumber;
                    var txId = GetTransponderId(tx);

                    var kart = GetKartForTransponder(tx, txId);

                    // && binds tighter than ||, so this means "known kart that is not ignored" or
                    // "transponder map in use". In the second case kart may be null.
                    if (kart != null && !_ignoredTransponders.Contains(txId) || UseTransponderMap(Race))
                    {
                        if (Race != null)
                        {
                            // An existing mapping is tried first. Without one, lookup by kart runs
                            // when the race auto-assigns or the map holds this transponder. If
                            // there is still no assignment, AutoAssignCompetitor picks one and the
                            // result is saved.
                            var (assigned, competitor) = GetCompetitorForTransponder(txId);

                            if (competitor == null)
                            {
                                if ((Race != null && Race.AutoAssignTx) || (UseTransponderMap(Race) && _transponderNumberMap.ContainsKey(txId)))
                                {
                                    competitor = FindCompetitorForKart(kart, txId, passing.TransponderNumber);
                                    assigned = competitor != null;
                                }
                            }

                            if (!assigned)
                            {
                                competitor = AutoAssignCompetitor(Race, competitor, txId, kart);

                                if (competitor != null)
                                {
                                    UpdateCompetitor(competitor);
                                }
                            }

                            if (competitor != null)
                            {
                                // Once a competitor holds the transponder, it is removed from the
                                // unassigned list. The rest are rebuilt in grid order from a
                                // snapshot taken first.
                                var toClear= _unassignedCompetitors.ToList();

                                RebuildUnassignedCompetitors(toClear
                                    .Where(rc => rc.EventCompetitorId != competitor.EventCompetitorId).OrderBy(rc => rc.GridPosition));
                            }
                        }
                    }
                }
            }

            return (true, 0);
        }

        /// <summary>
        /// Falls back to thousandths when no race is loaded.
        /// </summary>
        private TimeStamp.Precision MaxPrecision => Race?.MaxPrecision ?? TimeStamp.Precision.Thousandths;

        /// <summary>
        /// Works under _lock in this order: drop duplicate resends, apply a pending red-flag
        /// restart, expire ignored karts, resolve or create the competitor, apply last-lap and
        /// chequered-flag rules, and finally AddPassing. Later steps depend on the competitor and
        /// status worked out by earlier ones.
        /// </summary>
        private (bool, long) ProcessPassing(Loop loop, PassingRecord passing)
        {
            long id = 0;

            using (_instrumentation.Instrument())
            {
                lock (_lock)
                {
                    // A missing race is only logged. Processing continues, and the steps that need
                    // Race are skipped by their own null checks.
                    if (Race == null)
                    {
                        _logger.Warn(
                            $"Passing [tx:{passing.TransponderNumber}, ts: {passing.RawTimestamp}, loop: {loop}] recived, but Race is null");
                    }

                    var checkedFlag = false;

                    var needsResume = false;

                    var txId = GetTransponderId(passing.TransponderNumber);

                    var tx = passing.TransponderNumber;

                    var timestamp = passing.Timestamp.ToTimeStamp(MaxPrecision);

                    // A resent passing counts as a duplicate when the transponder, raw timestamp
                    // and loop id match. With no race loaded, the check runs against _tempPassings
                    // instead. Resends are also dropped when there is no race or they predate the
                    // race start, and they are still acknowledged.
                    if (passing.IsResend)
                    {
                        if (Race?.IsDuplicate(tx, passing.Timestamp, passing.Loop.Id) ??
                            _tempPassings.Any(x =>
                                x.Transponder == tx && x.RawTimestamp.Equals(passing.Timestamp) &&
                                x.Loop.Id == passing.Loop.Id))
                        {
                            return (true, 0);
                        }

                        if (Race == null || timestamp < Race.RaceStartTimestamp)
                        {
                            return (true, 0);
                        }
                    }

                    LogPassing(loop, passing);

                    //Start the race when the leader starts the first lap
                    var overrideLoop = loop.IsStart && Race != null && CurrentRaceState == RaceState.Running &&
                        ((Race.RaceStartTime == null || Race.RaceStartTimestamp == null ||
                          Race.RaceStartTimestamp == TimeStamp.Zero || Race.RaceStartTimestamp > timestamp));

                    // A pending red-flag restart fires on the first start-loop passing. It starts
                    // the session timer if it was never started, otherwise resumes it if paused.
                    // The flag is then cleared, so only one passing triggers the restart.
                    if (_resumeTimerOnNextPassing && loop.IsStart)
                    {
                        if (!_sessionTimer.SessionStartTime.HasValue)
                            _sessionTimer.Start(passing.Time, timestamp);
                        else if (_sessionTimer.Paused)
                            _sessionTimer.Resume(true);

                        _resumeTimerOnNextPassing = false;

                        Race.ChangeStatus(RaceStatus.InProgress);

                        SetStartTrackTemp(Race);

                        UpdateSession(Race, true);

                        LogEvent(SessionEventType.RedFlagRestart, timestamp, passing.Time);

                        needsResume = true;
                    }

                    var kart = GetKartForTransponder(tx, txId);

                    // An ignored kart becomes active again once its new passing is more than
                    // IgnoreKartTimeout after its previous Valid or NoRecordRace passing.
                    if (tx > 0 && kart != null && _ignoredTransponders.Contains(txId) && Race != null)
                    {
                        var previousPassing = Race.GetPreviousPassingForTransponder(txId);

                        if (previousPassing != null)
                        {
                            if (previousPassing.Status == PassingStatus.Valid ||
                                previousPassing.Status == PassingStatus.NoRecordRace)
                            {
                                if (timestamp - previousPassing.PrimaryTimestamp.Item1 >
                                    new TimeStamp(_settings.IgnoreKartTimeout))
                                {
                                    _ignoredTransponders.Remove(txId);
                                }
                            }
                        }
                    }

                    // The status is decided before the competitor is resolved. The last-lap rules
                    // below may still override it.
                    var passingStatus = GetPassingStatus(loop, txId, kart, passing.Source);

                    var (competitorAssigned, competitor) = GetCompetitorForTransponder(txId);

                    if (Event != null)
                    {
                        // In arrive-and-drive, a finish passing from a competitor whose run is
                        // complete drops that transponder mapping if there are no laps to compare,
                        // or if the gap since the last crossing exceeds twice the best valid lap.
                        // For example, a best lap of 40 and a gap of 90 exceeds 80, so the
                        // transponder is freed for a new driver.
                        if (Event.IsArriveAndDriveEvent && loop.IsFinish && competitor != null &&
                            competitor.RunComplete.IsTrue() && Race != null)
                        {
                            if (!_ignoredTransponders.Contains(txId))
                            {
                                var lapsCmp = Race.GetLapsForCompetitor(competitor).Where(l => l.EndPassing != null)
                                    .ToList();
                                var lastComplete =
                                    lapsCmp.OrderByDescending(x => x.LatestSfTimestamp).FirstOrDefault();
                                var previousCompleted = lapsCmp.Where(l => l.Status == LapStatus.Valid && l.LapNumber > 0)
                                    .OrderBy(x => x.LapTime.Time).FirstOrDefault();

                                if (lastComplete == null || previousCompleted == null ||
                                    timestamp - lastComplete.LatestSfTimestamp > previousCompleted.LapTime.Time * 2)
                                {
                                    competitor = null;
                                    _competitorTransponderMap.Remove(txId);
                                    competitorAssigned = false;
                                }
                            }
                        }
                    }

                    // With no competitor yet, lookup by kart runs when the race auto-assigns
                    // transponders or the transponder map knows this one.
                    if (tx > 0 && competitor == null && Race != null)
                    {
                        if ((Race.AutoAssignTx) || (UseTransponderMap(Race) && _transponderNumberMap.ContainsKey(txId)))
                        {
                            competitor = FindCompetitorForKart(kart, txId, passing.TransponderNumber);
                            competitorAssigned = competitor != null;
                        }
                    }

                    // A transponder that is still unassigned is auto-assigned only for
                    // first-loop-passing events.
                    if (!competitorAssigned && tx > 0)
                    {
                        if (Event != null && Event.KartAssignmentType == KartAssignmentType.FirstLoopPassing)
                        {
                            competitor = AutoAssignCompetitor(Race, competitor, txId, kart);
                        }
                    }

                    if (tx > 0 && Event != null)
                    {
                        //Transponder is not assigned to a competitor
                        if (competitor == null)
                        {
                            // As a last resort a new competitor is created, either from the known
                            // kart or from the kart number in the transponder map. Only the map
                            // case can keep the mapping across sessions, according to the event
                            // setting.
                            if (kart != null || ((Race != null && Race.AutoAssignTx) || UseTransponderMap(Race)))
                            {
                                if (kart != null)
                                {
                                    var entrant = CreateCompetitorForKart(kart);
                                    competitor = AddCompetitorMapping(entrant.Id, txId, false, kart);
                                }
                                else
                                {
                                    var number = "";
                                    if (_transponderNumberMap.TryGetValue(txId, out number))
                                    {
                                        var entrant = CreateCompetitorForTxMapKart(number);
                                        competitor = AddCompetitorMapping(entrant.Id, txId, Event.RetainKartAcrossSessions,
                                            null);

                                    }
                                }
                            }
                        }
                    }

                    // The unknown-transponder id is raised only while a race is loaded, and not
                    // for passings that come from a competitor file.
                    if (competitor == null && Race != null && passing.Source != PassingSource.CompetitorFile)
                    {
                        _unknownTransponder.OnNext(txId);
                    }

                    // The first finish passing on the last lap sets the chequered-flag timestamp
                    // and the end track temperature, and stores the session.
                    if (loop.IsFinish && IsLastLap && Race != null)
                    {
                        if (Race.ChequeredFlagTimestamp == null)
                        {
                            Race.ChequeredFlagTimestamp = timestamp;
                            SetEndTrackTemp(Race);
                            UpdateSession(Race, statusChanged: false);
                        }

                        // A second finish crossing by a transponder already on its last lap is
                        // marked InSlow. It gets the checked flag while the race is in progress.
                        if (passing.Source != PassingSource.CompetitorFile && passing.Source != PassingSource.Unknown &&
                            _competitorsOnLastLap.Contains(txId))
                        {
                            passingStatus = PassingStatus.InSlow;

                            if (Race.Status == RaceStatus.InProgress)
                                checkedFlag = true;
                        }
                        else
                        {
                            // The first crossing after the flag records the transponder as being
                            // on its last lap, unless the id is not positive.
                            if (txId > 0)
                                _competitorsOnLastLap.Add(txId);

                            if (Race.Status == RaceStatus.InProgress)
                            {
                                // The checked flag is given when no other competitor was due to
                                // finish just before the flag. The window runs back 1.5 times the
                                // leader's last lap from the flag. For example, with the flag at T
                                // and a leader lap of 60, anyone whose last lap falls between T-90
                                // and T blocks it.
                                var currentResult = Race.GetCurrentResult();

                                if (currentResult != null)
                                {
                                    var leader = currentResult.Value.Result.Where(x =>
                                            x != null && x.LastLapTimestamp >= Race.ChequeredFlagTimestamp)
                                        .OrderBy(x => x.LastLapTimestamp).FirstOrDefault();

                                    if (leader != null)
                                    {
                                        // For an unassigned transponder, the negated transponder
                                        // id is compared against RaceCompetitorId, so the
                                        // passing's own row is left out.
                                        var competitorId = competitor == null ? txId * -1 : competitor.Id;

                                        var threshold = Race.ChequeredFlagTimestamp -
                                                        (leader.LastLaptime * 1.5);

                                        var otherCompetitors = currentResult.Value.Result.Where(x =>
                                            x != null && x.LastLapTimestamp < Race.ChequeredFlagTimestamp &&
                                            x.LastLapTimestamp > threshold &&
                                            x.RaceCompetitorId != competitorId).ToList();

                                        if (otherCompetitors.Count == 0)
                                        {
                                            checkedFlag = true;
                                        }
                                    }


                                }
                            }
                        }

                        if (competitor == null && passing.Source != PassingSource.CompetitorFile && passing.Source != PassingSource.Unknown)
                        {
                            // An unassigned transponder with no official laps keeps its passing as
                            // Valid, even after the flag.
                            if (Race.GetLapsForTransponder(txId).All(l => l.Status != LapStatus.Valid))
                            {
                                passingStatus = PassingStatus.Valid;
                            }
                        }
                    }

                    // The kart number comes from the kart, else from the transponder map, else it
                    // is empty.
                    var kartNumber = GetCompetitorKartNumber(txId, kart);

                    // All decisions made above go into the single AddPassing call, which returns
                    // the stored passing id.
                    id = AddPassing(loop, passing, tx, passingStatus, competitor, txId, overrideLoop, timestamp, checkedFlag, needsResume, kartNumber);

                }
            }

            return (true, id);
        }

        /// <summary>
        /// A known kart's number wins. Otherwise the number is taken from the transponder map, and
        /// an empty string is returned when neither source has one.
        /// </summary>
        private string GetCompetitorKartNumber(int transponderId, Kart kart)
        {
            if (kart == null)
            {
                var number = "";
                if (!_transponderNumberMap.TryGetValue(transponderId, out number))
                    return "";
                else
                    return number;
            }

            return kart.Number;
        }
    }
}
