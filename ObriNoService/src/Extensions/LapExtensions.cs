/*
 * Converts a domain lap and its per-competitor laps into the lap and competitor-lap DTOs sent to
 * clients. ToLapInfo filters competitor laps through ShouldShowCompetitor and maps each one kept
 * with ToCompetitorLapInfo, passing down the sector count, chequered-flag time and session.
 * ToCompetitorLapInfo works out derived values through private helpers: race time, estimated race
 * time, pit status, loop readings, chequered flag and the shown competitor number. No state is
 * shared between calls; each call reads only its arguments.
 */
using System;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;
using LapInfo = ObriNoService.Contracts.Dto.LapInfo;

namespace ObriNoService.Extensions
{
    public static class LapExtensions
    {
        public static LapInfo ToLapInfo(this Lap lap, int numberOfSectors, TimeStamp? chequeredFlagTimestamp, Session session)
        {
            // A lap is the final formation lap only when it has at least one competitor and every
            // complete competitor lap is flagged as one; incomplete laps do not count. The Count
            // check stops All from returning true for an empty list.
            return new LapInfo
            {
                Sequence = lap.Sequence,
                LapNumber = lap.LapNumber,
                LapCode = lap.Code,
                LapStatus = lap.Status,
                IsFinalFormationLap = lap.Competitors.Count > 0 && lap.Competitors.All(x => !x.IsComplete || x.IsFinalFormationLap),
                CompetitorLaps = lap.Competitors.Where(c => ShouldShowCompetitor(lap, c)).Select(c => c.ToCompetitorLapInfo(numberOfSectors, chequeredFlagTimestamp, session)).ToArray()
            };
        }

        private static bool ShouldShowCompetitor(Lap lap, CompetitorLap c)
        {
            // On a valid lap every competitor lap is shown. On any other status, the laps for
            // which IsUnmatchedAux is true are dropped.
            return lap.Status == LapStatus.Valid || !c.IsUnmatchedAux();
        }

        public static CompetitorLapInfo ToCompetitorLapInfo(this CompetitorLap l, int numberOfSplits, TimeStamp? chequeredFlagTimestamp, Session session)
        {
            var lapStatus = l.Status;
            var raceCompetitorId = l.RaceCompetitorId;
            var endTimestamp = l.EndTimestamp;
            var latestSfTimestamp = l.LatestSfTimestamp;
            
            // The session supplies this competitor's median and best lap times as the references
            // for the missed-lap check.
            var isPossibleMissedLap = l.IsPossibleMissedLap(session.GetCompetitorMedianLaptime(raceCompetitorId), session.GetCompetitorBestLaptime(raceCompetitorId));

            // Race time is the end timestamp minus the race start. It is set only when the status
            // is not Regular, the session has a race start and the end timestamp is positive;
            // otherwise it is null. For example, start 100 and end 160 give 60.
            TimeStamp? raceTime = lapStatus != LapStatus.Regular && l.Session.RaceStartTimestamp.HasValue && endTimestamp > TimeStamp.Zero ? endTimestamp - l.Session.RaceStartTimestamp.Value : (TimeStamp?)null;
            
            // Finish does not count as a status flag, so a finishing aux input keeps its
            // competitor number and can still be unassigned.
            var isAuxStatusFlag = l.AuxInputFlags != AuxInputFlag.None && l.AuxInputFlags != AuxInputFlag.Finish; 
            
            // In owner-driver sessions a kart competitor's lap is reported as unassigned, as is a
            // lap with no race competitor, unless an aux status flag is set.
            var isOwnerDriver = session.IsOwnerDriver();

            // Splits pads the sector times with nulls and then takes numberOfSplits, so it always
            // has exactly that many entries. For example, two sector times with numberOfSplits 4
            // give [s1, s2, null, null]. Source maps photocell and manual passings; any other
            // source is reported as transponder.
            return new CompetitorLapInfo
            {
                RaceCompetitorId = raceCompetitorId,
                EventCompetitorId = l.EventCompetitorId,
                // EndPassing and EndTimestamp are inconsistent - EndPassing can be null (with kart race results for example) 
                LapPassingId = l.EndPassing?.Id ?? 0,
                CompetitorNumber = MapCompetitorNumber(l, isAuxStatusFlag),
                CompetitorName = l.CompetitorName,
                ClassCode = l.ClassCode,
                KartNumber = l.KartNumber,
                KartId = l.KartId,
                LapNumber = l.LapNumber,
                LapTime = l.LapTime.PrimaryTime ?? TimeStamp.Zero,
                RaceTime = raceTime, 
                EstimatedRaceTime = CalculateEstimatedRaceTime(l),
                PrimaryTimestamp = l.LatestPrimarySfTimestamp,
                PrimaryRawTimestamp = l.LatestPrimarySfRawTimestamp,
                DidFallback = l.DidFallback,
                LatestRawTimestamp = l.LatestRawTimestamp,     
                FallbackTimestamp = l.LatestAuxSfTimestamp,    
                FallbackRawTimestamp = l.LatestAuxSfRawTimestamp,     
                FallbackLaptime = l.LapTime.FallbackTime,
                AuxInputId = l.AuxInputId ?? 0,
                IsComplete = l.IsComplete,
                Hits = l.LatestHits,
                Signal = (double)l.LatestFormattedSignal,
                PitStatus = MapPitStatus(l),
                IsUnassigned = (l.RaceCompetitor == null || (isOwnerDriver && l.RaceCompetitor.IsKartCompetitor)) && !isAuxStatusFlag,
                Status = lapStatus,
                Source = l.Source == PassingSource.Photocell ? LapSource.Photocell : l.Source == PassingSource.Manual ? LapSource.Provided : LapSource.Transponder,
                TransponderId = l.DisplayTransponder,
                TransponderLongNumber = l.Transponder,
                Splits = l.SectorTimes.Select(s => s?.SectorTime).Concat(Enumerable.Range(1, numberOfSplits).Select(x => (TimeStamp?)null)).Take(numberOfSplits).ToArray(),
                LoopInfo = GetLoopInfo(l, numberOfSplits),
                NumberOfSplits = numberOfSplits,
                LowBattery = l.LowBattery,
                LowTxSignal = l.TxSignalLow(),
                IsYellowFlag = l.IsYellowFlag,
                IsPossibleMissedLap = isPossibleMissedLap,
                PossibleDoubleLap = lapStatus == LapStatus.Valid && l.PossibleDoubleLap,
                IsFinalFormationLap = l.IsFinalFormationLap,
                LapTimeDisallowed = l.LapTimeDisallowed,
                ChequeredFlag = TakenChequeredFlag(l, lapStatus, chequeredFlagTimestamp, latestSfTimestamp),
                AuxFlags = l.AuxInputFlags,
            };

        }

        private static bool TakenChequeredFlag(CompetitorLap l, LapStatus status, TimeStamp? chequeredFlagTimestamp,
            TimeStamp latestSfTimestamp)
        {
            // Without a flag time the result is false. Otherwise the lap must be valid and
            // complete, with a positive latest start/finish crossing at or after the flag. With
            // the flag at 500, a crossing at 502 counts and one at 498 does not.
            return status == LapStatus.Valid && l.IsComplete && chequeredFlagTimestamp.HasValue && latestSfTimestamp> TimeStamp.Zero && latestSfTimestamp>= chequeredFlagTimestamp.Value;
        }

        /// <summary>
        /// Order sets precedence: a lap both in pit and via pit reports EnterPitLane.
        /// </summary>
        private static LapPitStatus MapPitStatus(CompetitorLap l)
        {
            // LeftPits outranks ViaPit, and None is returned when no pit flag is set.
            if (l.InPit) return LapPitStatus.EnterPitLane;
            if (l.LeftPits) return LapPitStatus.LeavePitLane;
            if (l.ViaPit) return LapPitStatus.VIA;
            return LapPitStatus.None;
        }

        private static TimeStamp? CalculateEstimatedRaceTime(CompetitorLap l)
        {
            // An estimate is given only for an incomplete lap after the first, with a known race
            // start and a positive start timestamp and estimated lap time.
            if (l.Session.RaceStartTimestamp == null || l.LapNumber <= 1 || l.IsComplete ||
                l.StartTimestamp <= TimeStamp.Zero || l.EstimatedLaptime == null ||
                l.EstimatedLaptime <= TimeStamp.Zero)
                return null;
            // With the race start at 100, the lap start at 300 and an estimate of 45, the result
            // is 245.
            return l.StartTimestamp - l.Session.RaceStartTimestamp.Value + l.EstimatedLaptime.Value;
        }

        private static SplitLoopInfo[] GetLoopInfo(CompetitorLap l, int numberOfSplits)
        {
            var lastPass = l.EndPassing;
            
            // With at most one split, only the final passing is reported. A missing loop is shown
            // as "-", as in the fallback below.
            if (numberOfSplits <= 1 && lastPass != null) 
                return new[] { new SplitLoopInfo(lastPass.Loop == null ? "-" : lastPass.Loop.Code, l.EndTimestamp, l.LapTime.Time, lastPass.Hits, lastPass.Signal) };

            // Each non-null sector's readings are flattened, paired with that sector's loop, and
            // sorted by timestamp across all sectors.
            var loopInfo = l.SectorTimes.Where(x => x != null).SelectMany(x => x.Data, (x, sd) => new { x.Loop, sd }).OrderBy(x => x.sd.Timestamp)
                .Select(x => new SplitLoopInfo(x.Loop == null ? "-" : x.Loop.Code, x.sd.Timestamp, x.sd.SectorTime, x.sd.Hits, x.sd.Signal)).ToArray();
            
            // A complete lap with no sector readings falls back to its end passing, so it still
            // reports one loop entry.
            if (loopInfo.Length == 0 && l.IsComplete && lastPass != null)
            {
                loopInfo = new[]
                    { new SplitLoopInfo(lastPass.Loop == null ? "-" : lastPass.Loop.Code, l.EndTimestamp, l.LapTime.Time, lastPass.Hits, lastPass.Signal) }; 
            }

            // This can be empty when the lap is incomplete or has no end passing.
            return loopInfo;
        }

        private static string MapCompetitorNumber(CompetitorLap competitorLap, bool isAuxStatusFlag)
        {
            // Laps carrying an aux status flag show an empty number.
            return isAuxStatusFlag ? "" : competitorLap.CompetitorNumber;
        }
    }
}
