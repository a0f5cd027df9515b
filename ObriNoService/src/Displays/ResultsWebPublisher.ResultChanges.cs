/*
 * Turns each timing result update into a LiveResult message for web display and signals a publish
 * trigger to send it. OnResultChanged builds the message in one of two ways. When publishing is
 * off, it builds a header-only clear message. Otherwise, under _lock, it builds per-competitor
 * rows, carries lap history over from the previous message of the same session, and records who
 * holds the best lap and best sectors. SetLastReceivedResult stores each message in
 * _lastReceivedResult with a rising sequence number, and Publish then sets _publishTrigger unless
 * a send is already running. CreateLap and MapEventSource are static helpers used while building
 * rows and headers.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using Newtonsoft.Json;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using CompetitorInfo = RaceManagement.Core.Model.CompetitorInfo;

namespace ObriNoService.Displays
{
    public partial class ResultsWebPublisher : IResultsWebPublisher, IDisposable
    {
        /// <summary>
        /// Any exception while building or storing the message is caught and logged below, so a bad
        /// update is dropped instead of reaching the caller.
        /// </summary>
        protected void OnResultChanged(CurrentResult result, RaceState state, bool fullCourseYellow)
        {
            try
            {
                CompetitorInfo leader;
                // When either switch is off, the session header is still sent with ResultAvailable
                // false and no rows, and is stored with Clear set to true. It is published only if
                // Enabled is true, so if only the engine's PublishLiveResults is off a clear
                // message goes out, but if Enabled is false it is just stored.
                if (!Enabled || !_timingEngine.PublishLiveResults)
                {
                    _lastPublishedResult = null;
                    var lr = new LiveResult
                    {
                        ResultAvailable = false,

                        EventId = result.Session.Event.Id,
                        EventUuid = result.Session.Event.TimingUuid,
                        BookingEventId = result.Session.Event.BookingEventId,
                        BookingSource = MapEventSource(result.Session.Event.BookingEventSource),

                        SessionId = result.Session.Id,
                        SessionUuid = result.Session.TimingUuid,
                        SessionName = result.Session.Name,
                        SessionStartTime = result.Session.RaceStartTime,
                        SessionType = result.Session.SessionType.GetType().Name,
                        CircuitMap = result.Session.Track.CircuitMap,
                        tl = result.Session.Track.Length,
                        tn = result.Session.Track.Name,
                        IsTeamEvent = result.Session.Event.IsTeamEvent,

                        MultiCls = result.Session.ActiveRaceCompetitors.GroupBy(rc => rc.RaceClassCode).Count() > 1,
                        State = state,
                        fcy = fullCourseYellow,
                        ShowTyres = false,
                        ShowNat = false,
                        nto = _sntpSync?.Item1.TotalSeconds,
                        ntst = _sntpSync?.Item4,
                        ntip = _sntpSync?.Item3.ToString(),
                        ntsn = _sntpSync?.Item2,
                        ns = _nextSession?.Item1,
                        nst = _nextSession?.Item2,
                        bn = _nextSession?.Item3?.Name,
                        bst = _nextSession?.Item3?.StartTime,
                        bet = _nextSession?.Item3?.EndTime,
                        officials = result.Session.Event.Officials.Select(x => $"{x.Role.Role}: {x.Official.Name}").ToArray(),
                    };

                    SetLastReceivedResult(lr, true);
                    if (Enabled)
                    {
                        Publish();
                    }

                    return;
                }

                // The promoter's publish URI is stored on every update before ServerUrl is
                // checked. A blank ServerUrl logs a warning and returns before anything is stored
                // or published.
                _webPublisherUrl = result.Session.Event.Promoter.WebPublishUri;

                if (string.IsNullOrWhiteSpace(ServerUrl))
                {
                    _logger.Warn("ServerUrl Url is null");
                    return;
                }

                // Once the session is chequered or ended, an update in which no competitor is Seen
                // is ignored, so the last stored message is not replaced by an empty one.
                if (state == RaceState.ChequeredFlag || state == RaceState.Ended)
                {
                    if (!result.Result.Any(x => x.Seen))
                    {
                        return;
                    }
                }

                // Locking the same object that SetLastReceivedResult locks means the previous
                // message's lap history is read and the new message is stored as one step. C#
                // locks are reentrant, so the nested lock in SetLastReceivedResult does not
                // deadlock.
                lock (_lock)
                {
                    var competitorLaps = new Dictionary<int, List<CompetitorLap>>();

                    // The header mirrors the disabled branch above, except that IsTeamEvent comes
                    // from _isTeamEvent rather than the event. ShowTyres and ShowNat are true only
                    // when a promoter exists and its flag is set, and dp holds the session's
                    // MaxPrecision as an int.
                    var msg = new LiveResult
                    {
                        EventId = result.Session.Event.Id,
                        EventUuid = result.Session.Event.TimingUuid,
                        BookingEventId = result.Session.Event.BookingEventId,
                        BookingSource = MapEventSource(result.Session.Event.BookingEventSource),

                        SessionId = result.Session.Id,
                        SessionUuid = result.Session.TimingUuid,
                        SessionName = result.Session.Name,
                        SessionStartTime = result.Session.RaceStartTime,
                        SessionType = result.Session.SessionType.GetType().Name,
                        CircuitMap = result.Session.Track.CircuitMap,
                        tl = result.Session.Track.Length,
                        tn = result.Session.Track.Name,
                        IsTeamEvent = _isTeamEvent,

                        MultiCls = result.Session.ActiveRaceCompetitors.GroupBy(rc => rc.RaceClassCode).Count() > 1,

                        ShowTyres = result.Session.Event?.Promoter is not null
                                    && result.Session.Event.Promoter.ShowTyres.IsTrue(),

                        ShowNat = result.Session.Event?.Promoter is not null
                                  && result.Session.Event.Promoter.ShowNationality.IsTrue(),

                        ns = _nextSession?.Item1,
                        nst = _nextSession?.Item2,
                        bn = _nextSession?.Item3?.Name,
                        bst = _nextSession?.Item3?.StartTime,
                        bet = _nextSession?.Item3?.EndTime,

                        officials = result.Session.Event.Officials.Select(x => $"{x.Role.Role}: {x.Official.Name}").ToArray(),

                        dp = (int) result.Session.MaxPrecision,
                    };

                    // The clock-sync tuple is copied only when present; otherwise these four
                    // fields keep their defaults.
                    if (_sntpSync != null)
                    {
                        msg.nto = _sntpSync.Item1.TotalSeconds;
                        msg.ntst = _sntpSync.Item4;
                        msg.ntip = _sntpSync.Item3.ToString();
                        msg.ntsn = _sntpSync.Item2;
                    }

                    // Weather fields are filled only when a status exists and its weather is not
                    // Unknown.
                    if (result.Session.WeatherStatus is { Weather: not Weather.Unknown })
                    {
                        msg.Weather = result.Session.WeatherStatus?.Weather.ToString();
                        msg.Temperature = result.Session.WeatherStatus?.Temperature;
                        msg.TrackCondition = result.Session.WeatherStatus?.TrackCondition.ToString();
                    }

                    // Lap history is carried over only from a previous message with the same
                    // SessionId, keyed by competitor id. The first update of a new session starts
                    // with empty history.
                    if (_lastReceivedResult != null && _lastReceivedResult.SessionId == msg.SessionId)
                    {
                        foreach (var lastResult in _lastReceivedResult.Result)
                        {
                            competitorLaps[lastResult.RaceCompetitorId] = lastResult.Laps;
                        }
                    }

                    msg.State = state;
                    msg.fcy = fullCourseYellow;

                    // This is true if any row is marked ShowOnScreen, even a row not yet Seen, so
                    // the message can say a result is available while its Result list is empty.
                    msg.ResultAvailable = result.Result.Any(x => x?.ShowOnScreen == true);

                    // bestTimes maps key 0 to the best-lap holder and keys 1 to 3 to the
                    // sector-best holders. bestLap keeps the output row of the best-lap holder so
                    // that row can be flagged after the loop.
                    Dictionary<int, CompetitorInfo> bestTimes = new();
                    CurrentCompetitorResult bestLap = null;
                    var numberDisplayMode = result.Session.Event.NumberDisplayMode;
                    leader = null;

                    // Rows keep the order of result.Result and include only Seen, on-screen
                    // competitors. The lambda's side effects (leader, bestTimes, bestLap) happen
                    // while ToList enumerates it.
                    msg.Result = result.Result.Where(x => x is not null && x.Seen && x.ShowOnScreen).Select(cr =>
                    {
                        // The first row kept becomes the leader used in the race check below.
                        leader ??= cr;
                        int trueLap;

                        // trueLap is the lap the competitor is currently on. If some sectors of
                        // the next lap are recorded but not its last one, the competitor is
                        // already out on lap NumberOfLaps + 1. For example, with 3 splits, 5 laps
                        // done, Sector1Time set and Sector3Time null, trueLap is 6.
                        if (_numberOfSplits == 3
                            && (cr.Sector1Time is not null
                                || cr.Sector2Time is not null)
                            && cr.Sector3Time is null)
                        {
                            trueLap = cr.NumberOfLaps + 1;
                        }
                        else if (_numberOfSplits == 2
                                 && cr.Sector1Time is not null
                                 && cr.Sector2Time is null)
                        {
                            trueLap = cr.NumberOfLaps + 1;
                        }
                        else if (_isCurrentSessionARace && leader is not null &&
                                 leader.LastLapTimestamp > cr.LastLapTimestamp)
                        {
                            trueLap = cr.NumberOfLaps + 1;
                        }
                        else
                        {
                            trueLap = cr.NumberOfLaps;
                        }

                        // There may be fewer than three estimated sector times; any missing entry
                        // becomes null.
                        var est = cr.EstimatedSectorTimes;
                        var s1 = est.Length > 0 ? est[0] : null;
                        var s2 = est.Length > 1 ? est[1] : null;
                        var s3 = est.Length > 2 ? est[2] : null;

                        // RaceTime is the last crossing measured from race start when the start is
                        // after zero, otherwise the raw timestamp. For example, a start of 100 s
                        // and a last lap at 400 s give 300 s.
                        var start = result.Session.RaceStartTimestamp;
                        var time = cr.LastLapTimestamp - (start > TimeStamp.Zero ? start.Value : TimeStamp.Zero);

                        // IsBestSectorN is set only while the competitor's current sector time
                        // still equals the stored session best. TyreType is reduced to its first
                        // letter in upper case, or "NA". The history keeps earlier laps below
                        // trueLap and appends a freshly built trueLap entry, replacing any stored
                        // entry with that number or higher. For example, stored laps 1 to 5 with
                        // trueLap 5 give laps 1 to 4 plus a new lap 5.
                        var lr = new CurrentCompetitorResult
                        {
                            RaceCompetitorId = cr.CompetitorId,
                            CompetitorNumber = cr.CompetitorOrKartNumber(numberDisplayMode),
                            CompetitorName = cr.ResultsName,
                            CompetitorClass = cr.CompetitorClass,
                            CompetitorSubClass = cr.FormattedSubClass,
                            DriverName = cr.DriverName,
                            Chassis = cr.Competitor?.EventCompetitor?.Chassis,
                            Engine = cr.Competitor?.EventCompetitor?.Engine,
                            Team = cr.Competitor?.EventCompetitor?.TeamName,
                            ExternalTeamId = cr.Competitor?.EventCompetitor?.ExternalTeamId,
                            Position = cr.Position,
                            PositionChange = cr.PositionChange,
                            Behind = cr.Behind,
                            BestLapNumber = cr.BestLapNumber,
                            BestLaptime = cr.BestLaptime,
                            Gap = cr.Gap,
                            GapDelta = cr.GapDelta,
                            GridPosition = cr.GridPosition,
                            RaceTime = time,
                            RunningTime = cr.RaceTime,
                            NumberOfLaps = cr.AdjustedLaps,
                            IsCurrentLapPBestLap = cr.IsCurrentLapPBestLap,
                            LastLaptime = cr.LastLaptime,
                            Seen = cr.Seen,
                            InPit = cr.InPit,
                            Retired = cr.HasRetired,
                            Split1 = cr.Sector1Time,
                            IsBestSector1 = cr.IsBestSector1 && cr.Sector1Time == cr.BestSector1Time,
                            pbs1 = cr.IsPBestSector1,
                            Split2 = cr.Sector2Time,
                            IsBestSector2 = cr.IsBestSector2 && cr.Sector2Time == cr.BestSector2Time,
                            pbs2 = cr.IsPBestSector2,
                            Split3 = cr.Sector3Time,
                            IsBestSector3 = cr.IsBestSector3 && cr.Sector3Time == cr.BestSector3Time,
                            pbs3 = cr.IsPBestSector3,
                            el = cr.EstimatedLaptime,
                            es1 = s1,
                            es2 = s2,
                            es3 = s3,
                            cs = cr.CurrentSector,
                            IsBestLapInRace = false,
                            IsCurrentLapNewRecord = cr.IsCurrentLapNewRecord,
                            IsBestLapNewRecord = cr.IsBestLapNewRecord,
                            TakenChequered = cr.TakenChequeredFlag,
                            IsOnCurrentLap = cr.IsOnCurrentLap,
                            nbc = cr.NumberBgColour,
                            nfc = cr.NumberFgColour,
                            TyreType = cr.TyreType != TyreType.None ? cr.TyreType.ToString().ToUpper().Substring(0, 1) : "NA",
                            Nationality = cr.CountryCode,
                            NumberOfStops = cr.NumberOfStops,
                            lpe = cr.LastPitExitTime,
                            Laps = cr.Seen
                                ? !competitorLaps.ContainsKey(cr.RaceCompetitorId)
                                    ? new List<CompetitorLap> { CreateLap(cr, trueLap) }
                                    : competitorLaps[cr.RaceCompetitorId].Where(l => l.LapNumber < trueLap)
                                        .Concat(new[] { CreateLap(cr, trueLap) }).ToList()
                                : new List<CompetitorLap>()
                        };

                        // Best laps of 5 s or less are ignored. A lower time wins, and on equal
                        // times the earlier lap number wins. On a full tie, the first competitor
                        // in row order keeps the title.
                        if (cr.BestLaptime > TimeStamp.FromSeconds(5))
                        {
                            if (!bestTimes.TryGetValue(0, out var bestTime)
                                || bestTime.BestLaptime > cr.BestLaptime
                                || bestTime.BestLaptime == cr.BestLaptime && bestTime.BestLapNumber > cr.BestLapNumber)
                            {
                                bestTimes[0] = cr;
                                bestLap = lr;
                            }
                        }

                        // Sector bests follow the same rules but are considered only when the
                        // track has enough splits for that sector.
                        if (_numberOfSplits > 0 && cr.BestSector1Time > TimeStamp.FromSeconds(5))
                        {
                            if (!bestTimes.TryGetValue(1, out var s1Time)
                                || s1Time.BestSector1Time > cr.BestSector1Time
                                || s1Time.BestSector1Time == cr.BestSector1Time && s1Time.BestSector1Lap > cr.BestSector1Lap)
                            {
                                bestTimes[1] = cr;
                            }
                        }

                        if (_numberOfSplits > 1 && cr.BestSector2Time > TimeStamp.FromSeconds(5))
                        {
                            if (!bestTimes.TryGetValue(2, out var s2Time)
                                || s2Time.BestSector2Time > cr.BestSector2Time
                                || s2Time.BestSector2Time == cr.BestSector2Time && s2Time.BestSector2Lap > cr.BestSector2Lap)
                            {
                                bestTimes[2] = cr;
                            }
                        }

                        if (_numberOfSplits > 2 && cr.BestSector3Time > TimeStamp.FromSeconds(5))
                        {
                            if (!bestTimes.TryGetValue(3, out var s3Time)
                                || s3Time.BestSector3Time > cr.BestSector3Time
                                || s3Time.BestSector3Time == cr.BestSector3Time && s3Time.BestSector3Lap > cr.BestSector3Lap)
                            {
                                bestTimes[3] = cr;
                            }
                        }

                        return lr;
                    }).ToList();

                    // The best-lap row can only be flagged after all rows are built, because any
                    // later row could still take the title.
                    if (bestLap is not null)
                    {
                        bestLap.IsBestLapInRace = true;
                    }

                    // Each best time is sent with the holder's displayed number and number
                    // colours, using the same number display mode as the rows.
                    if (bestTimes.TryGetValue(0, out var bLtime))
                    {
                        msg.blt = new BestTime
                        {
                            tm = bLtime.BestLaptime, ln = bLtime.BestLapNumber,
                            cn = bLtime.CompetitorOrKartNumber(numberDisplayMode), cnpf = bLtime.NumberFgColour,
                            cnpb = bLtime.NumberBgColour
                        };
                    }

                    if (bestTimes.TryGetValue(1, out var bs1))
                    {
                        msg.bs1 = new BestTime
                        {
                            tm = bs1.BestSector1Time, ln = bs1.BestSector1Lap,
                            cn = bs1.CompetitorOrKartNumber(numberDisplayMode), cnpf = bs1.NumberFgColour,
                            cnpb = bs1.NumberBgColour
                        };
                    }

                    if (bestTimes.TryGetValue(2, out var bs2))
                    {
                        msg.bs2 = new BestTime
                        {
                            tm = bs2.BestSector2Time, ln = bs2.BestSector2Lap,
                            cn = bs2.CompetitorOrKartNumber(numberDisplayMode), cnpf = bs2.NumberFgColour,
                            cnpb = bs2.NumberBgColour
                        };
                    }

                    if (bestTimes.TryGetValue(3, out var bs3))
                    {
                        msg.bs3 = new BestTime
                        {
                            tm = bs3.BestSector3Time, ln = bs3.BestSector3Lap,
                            cn = bs3.CompetitorOrKartNumber(numberDisplayMode), cnpf = bs3.NumberFgColour,
                            cnpb = bs3.NumberBgColour,
                        };
                    }

                    // The full message is stored with Clear set to false, replacing the previous
                    // one. Its laps become the history that the next update of this session
                    // carries over.
                    SetLastReceivedResult(msg, false);
                }

                // Publish is called outside the lock, after the new message is stored.
                Publish();
            }
            catch (Exception e)
            {
                // The error is logged with the target URL and swallowed, so later updates are
                // still processed.
                _logger.Error($"Error publishing result to {ServerUrl}", e);
            }
        }

        /// <summary>
        /// Any booking source not listed here is mapped to Other.
        /// </summary>
        private static BookingSource MapEventSource(EventSource bookingEventSource) => bookingEventSource switch
        {
            EventSource.None => BookingSource.None,
            EventSource.JALNOTIA => BookingSource.Jalnotia,
            EventSource.AMS => BookingSource.Ams,
            _ => BookingSource.Other
        };

        /// <summary>
        /// Split times are always copied. Position, lap time, gap, behind and position change are
        /// filled only when lapNumber equals the completed lap count. For example, with 5 laps
        /// done, a lap built for trueLap 6 carries only the splits of the lap in progress.
        /// </summary>
        private static CompetitorLap CreateLap(CompetitorInfo competitorInfo, int lapNumber)
        {
            var lap = new CompetitorLap
            {
                LapNumber = lapNumber,
                Split1Time = competitorInfo.Sector1Time,
                Split2Time = competitorInfo.Sector2Time,
                Split3Time = competitorInfo.Sector3Time
            };

            if (lapNumber == competitorInfo.NumberOfLaps)
            {
                lap.Position = competitorInfo.Position;
                lap.LapTime = competitorInfo.LastLaptime;
                lap.Gap = competitorInfo.Gap;
                lap.Behind = competitorInfo.Behind;
                lap.PositionChange = competitorInfo.PositionChange;
            }

            return lap;
        }

        /// <summary>
        /// Every non-null message gets the current sequence number, and the counter is then
        /// incremented, so the first message takes the counter's starting value.
        /// </summary>
        private void SetLastReceivedResult(LiveResult msg, bool clear)
        {
            lock (_lock)
            {
                _lastReceivedResult = msg;
                if (_lastReceivedResult is not null)
                {
                    _lastReceivedResult.Sequence = _receivedMessageSequenceNumber++;
                    _lastReceivedResult.Clear = clear;
                }
            }
        }

        /// <summary>
        /// If a send is already in progress, the trigger is not set. The new message is still held
        /// in _lastReceivedResult in that case.
        /// </summary>
        private void Publish()
        {
            if (!_sending)
            {
                _publishTrigger.Set();
            }
        }
    }
}
