/*
 * Folds one competitor's laps, or the laps of one transponder with no competitor, into a
 * CompetitorInfo running-order line. SessionCompetitorLaps builds these objects from passings each
 * time it rebuilds. GetResult first keeps the complete laps whose end crossing lies inside the
 * optional from/to window. From those it keeps the numbered laps whose status Counts for the
 * requested mode, and takes lap counts, race times, best laps, pit stops and sector bests from
 * that list. The latest lap, complete or not, supplies live state such as pit, battery and current
 * sector. Session may be null, and then the values that depend on it use defaults.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.SessionTypes
{
    /// <summary>
    /// All laps of one competitor (or one unknown transponder) in a session, and the running-order
    /// line they add up to.
    /// </summary>
    public class CompetitorLaps
    {
        public CompetitorLaps(Session session, RaceCompetitor raceCompetitor, int transponder, int displayTransponder, List<CompetitorLap> laps)
        {
            Session = session;
            RaceCompetitor = raceCompetitor;
            Transponder = transponder;
            DisplayTransponder = displayTransponder;
            Laps = laps;
        }

        public Session Session { get; }
        public RaceCompetitor RaceCompetitor { get; }
        public int Transponder { get; }
        public int DisplayTransponder { get; }
        public List<CompetitorLap> Laps { get; }

        /// <summary>
        /// Whether a lap of this status counts towards the result being worked out: once the race
        /// has started (Valid) only race laps count; before the start (Regular), or under a red
        /// flag before it (RedFlag), the laps run so far count too.
        /// </summary>
        public static bool Counts(LapStatus lapStatus, LapStatus statusToMatch)
        {
            if (statusToMatch == LapStatus.Valid)
            {
                return lapStatus == LapStatus.Valid || lapStatus == LapStatus.Checkered;
            }

            // && binds tighter than ||, so a RedFlag lap counts only when RedFlag is the mode. For
            // example, Counts(RedFlag, RedFlag) is true, but Counts(RedFlag, Regular) and
            // Counts(Regular, Valid) are false.
            return lapStatus == LapStatus.Valid || lapStatus == LapStatus.Regular || lapStatus == LapStatus.Checkered
                   || statusToMatch == LapStatus.RedFlag && lapStatus == LapStatus.RedFlag;
        }

        /// <summary>
        /// The running-order line from the laps that count, limited to laps ending between from
        /// and to when they are given.
        /// </summary>
        public CompetitorInfo GetResult(LapStatus statusToMatch, bool excludeAdjustments, TimeStamp? from, TimeStamp? to, short gridPosition)
        {
            // The transponder comes from the competitor when there is one. Status is the last
            // lap's status even when that lap is incomplete. With no laps at all, the line is
            // unseen and Regular.
            var info = new CompetitorInfo(RaceCompetitor, excludeAdjustments)
            {
                GridPosition = gridPosition,
                Transponder = RaceCompetitor?.TransponderNumber ?? Transponder,
                DisplayTransponder = DisplayTransponder,
                Seen = Laps.Count > 0,
                Status = Laps.Count > 0 ? Laps[Laps.Count - 1].Status : LapStatus.Regular
            };

            // A competitor whose own transponder number is zero or negative falls back to the
            // transponder the passings were grouped under.
            if (Transponder > 0 && info.Transponder <= 0)
            {
                info.Transponder = Transponder;
            }

            // The window tests only the lap's end crossing, so a lap that started before from but
            // ended inside it is kept. Incomplete laps are always dropped here.
            var complete = Laps.Where(l => l.IsComplete
                                           && (!from.HasValue || l.LatestSfTimestamp >= from.Value)
                                           && (!to.HasValue || l.LatestSfTimestamp <= to.Value))
                .ToList();
            // Laps numbered 0 or below never count. These are formation laps and the crossing that
            // opens lap 1.
            var counted = complete.Where(l => l.LapNumber > 0 && Counts(l.Status, statusToMatch)).ToList();

            info.NumberOfLaps = (short)counted.Count;
            // A lap adjustment on the competitor replaces the counted number unless adjustments
            // are excluded. NumberOfLaps always keeps the raw count.
            info.AdjustedLaps = !excludeAdjustments && RaceCompetitor?.LapAdjustment != null
                ? RaceCompetitor.LapAdjustment.Value
                : info.NumberOfLaps;
            // Reads every lap, including incomplete and out-of-window ones, so this is the newest
            // passing seen at all.
            info.LatestTimestamp = Laps.Count == 0 ? TimeStamp.Zero : Laps.Max(l => l.LatestRawTimestamp).ToTimeStamp();

            // When no lap counts, the last complete lap in the window still gives a last crossing.
            // LastLapTimestamp is then set while RaceTime stays zero.
            var lastCrossing = counted.LastOrDefault() ?? complete.LastOrDefault();
            info.LastLapTimestamp = lastCrossing?.LatestSfTimestamp ?? TimeStamp.Zero;
            info.RawTimeStamp = lastCrossing?.LatestSfRawTimestamp;

            var raceStart = Session?.RaceStartTimestamp;
            // The candidate start is the first counted lap's start, else the last crossing, else
            // zero. The session type may then move it using the race start.
            var firstCrossing = counted.FirstOrDefault()?.StartTimestamp ?? lastCrossing?.LatestSfTimestamp ?? TimeStamp.Zero;
            var start = Session?.SessionType != null
                ? Session.SessionType.CalculateStartTimestamp(firstCrossing, raceStart)
                : firstCrossing;
            info.StartTimeOffset = raceStart.HasValue ? start - raceStart.Value : (TimeStamp?)null;
            info.RunStartTimestamp = firstCrossing;
            // For example, a start at 10s and a last counted crossing at 130s give a race time of
            // 120s. With no counted lap, or no positive start, the race time is zero.
            info.RaceTime = counted.Count > 0 && start > TimeStamp.Zero ? info.LastLapTimestamp - start : TimeStamp.Zero;
            // Elapsed time is measured from the race start when there is one and a crossing was
            // timed. Otherwise it falls back to the race time.
            info.SessionElapsedTime = raceStart.HasValue && info.LastLapTimestamp > TimeStamp.Zero
                ? info.LastLapTimestamp - raceStart.Value
                : info.RaceTime;

            if (counted.Count > 0)
            {
                info.LastLaptime = counted[counted.Count - 1].LapTime.Time;
                info.PrevLaptime = counted.Count > 1 ? counted[counted.Count - 2].LapTime.Time : TimeStamp.Zero;
                info.AverageLaptime = AverageOf(counted, Session?.NumberOfLapsToCountForAverageLapTime);
                // The median of the counted lap times is rounded to the session's precision, or to
                // thousandths without a session.
                info.EstimatedLaptime = TimeStamp.Median(counted.Select(l => l.LapTime.Time), Session?.MaxPrecision ?? TimeStamp.Precision.Thousandths);
                info.NumberOfStops = counted.Count(l => l.InPit);
            }

            // Leaving out lap 1 needs the session, its track and its session type all to be set.
            var excludeFirstLap = Session != null && Session.Track != null && Session.SessionType != null && Session.ExcludeFirstLapFromBestLaps;
            // Ties on lap time go to the lap that crossed the line earlier.
            var bestLaps = counted
                .Where(l => !l.LapTimeDisallowed && l.LapTime.Time > TimeStamp.Zero && (!excludeFirstLap || l.LapNumber > 1))
                .OrderBy(l => l.LapTime.Time)
                .ThenBy(l => l.LatestSfTimestamp)
                .ToList();
            if (bestLaps.Count > 0)
            {
                info.IsEligableForBestLap = true;
                info.BestLaptime = bestLaps[0].LapTime.Time;
                info.BestLapTimestamp = bestLaps[0].LatestSfTimestamp;
                info.BestLapNumber = bestLaps[0].LapNumber;
                // bestLaps is drawn from counted, so counted has a last lap here. The flag is true
                // only when the best lap is also the latest counted lap.
                info.IsCurrentLapPBestLap = ReferenceEquals(bestLaps[0], counted[counted.Count - 1]);
            }

            if (bestLaps.Count > 1)
            {
                info.SecondBestLaptime = bestLaps[1].LapTime.Time;
                info.SecondBestLapTimestamp = bestLaps[1].LatestSfTimestamp;
                info.SecondBestLapNumber = bestLaps[1].LapNumber;
            }

            if (bestLaps.Count > 2)
            {
                info.ThirdBestLaptime = bestLaps[2].LapTime.Time;
                info.ThirdBestLapTimestamp = bestLaps[2].LatestSfTimestamp;
                info.ThirdBestLapNumber = bestLaps[2].LapNumber;
            }

            var latest = Laps.LastOrDefault();
            if (latest != null)
            {
                info.InPit = latest.InPit;
                info.LowBattery = latest.LowBattery;
                info.LowTxSignal = latest.TxSignalLow();
                // A complete latest lap puts the competitor at sector 0. Otherwise the number of
                // sector times recorded so far gives the sector they are in.
                info.CurrentSector = latest.IsComplete ? 0 : latest.SectorTimes.Count;
                info.Sector1Time = latest.SectorTimes.Count > 0 ? latest.SectorTimes[0].SectorTime : null;
                info.Sector2Time = latest.SectorTimes.Count > 1 ? latest.SectorTimes[1].SectorTime : null;
                info.Sector3Time = latest.SectorTimes.Count > 2 ? latest.SectorTimes[2].SectorTime : null;
            }

            // Only counted laps can supply the last stop. Pit times are offsets from the race
            // start, so nothing is set without one.
            var lastStop = counted.LastOrDefault(l => l.InPit || l.LeftPits);
            if (lastStop != null && raceStart.HasValue)
            {
                var (pitIn, pitOut) = lastStop.StopTimeOfDays;
                info.LastPitLapNumber = (short)lastStop.LapNumber;
                // A missing entry or exit passing gives zero for that side, and the duration needs
                // both passings.
                info.LastPitEntryTime = pitIn == null ? TimeStamp.Zero : pitIn.PrimaryTimestamp.Item1 - raceStart.Value;
                info.LastPitExitTime = pitOut == null ? TimeStamp.Zero : pitOut.PrimaryTimestamp.Item1 - raceStart.Value;
                info.LastStopDuration = pitIn != null && pitOut != null ? pitOut.PrimaryTimestamp.Item1 - pitIn.PrimaryTimestamp.Item1 : TimeStamp.Zero;
            }

            for (var sector = 1; sector <= 3; sector++)
            {
                // Sector n is index n-1. Laps with fewer sector times give null and drop out. Ties
                // go to the lower lap number.
                var best = counted
                    .Select(l => new { l.LapNumber, Time = l.SectorTimes.Count >= sector ? l.SectorTimes[sector - 1].SectorTime : null })
                    .Where(x => x.Time.HasValue && x.Time.Value > TimeStamp.Zero)
                    .OrderBy(x => x.Time.Value)
                    .ThenBy(x => x.LapNumber)
                    .FirstOrDefault();
                // A sector that no counted lap timed leaves its best fields unset.
                if (best == null) continue;
                switch (sector)
                {
                    case 1:
                        info.BestSector1Time = best.Time;
                        info.BestSector1Lap = best.LapNumber;
                        break;
                    case 2:
                        info.BestSector2Time = best.Time;
                        info.BestSector2Lap = best.LapNumber;
                        break;
                    default:
                        info.BestSector3Time = best.Time;
                        info.BestSector3Lap = best.LapNumber;
                        break;
                }
            }

            // The comparison is by value, so the latest lap's sector is flagged whenever its time
            // equals the best, even if the best came from another lap.
            info.IsPBestSector1 = info.Sector1Time.HasValue && info.Sector1Time == info.BestSector1Time;
            info.IsPBestSector2 = info.Sector2Time.HasValue && info.Sector2Time == info.BestSector2Time;
            info.IsPBestSector3 = info.Sector3Time.HasValue && info.Sector3Time == info.BestSector3Time;
            // Stops at the first missing best. For example, best sectors 1 and 3 without sector 2
            // give a one-entry array.
            info.EstimatedSectorTimes = new[] { info.BestSector1Time, info.BestSector2Time, info.BestSector3Time }
                .TakeWhile(t => t.HasValue)
                .ToArray();

            return info;
        }

        /// <summary>
        /// Only positive lap times are averaged. A positive numberToCount keeps just that many of
        /// the fastest: times 60s, 62s and 70s with 2 to count average to 61s. With no positive
        /// time the result is null, and the mean is truncated to a whole raw value.
        /// </summary>
        private static TimeStamp? AverageOf(IReadOnlyList<CompetitorLap> laps, int? numberToCount)
        {
            var times = laps.Select(l => l.LapTime.Time).Where(t => t > TimeStamp.Zero).ToList();
            if (numberToCount.HasValue && numberToCount.Value > 0)
            {
                times = times.OrderBy(t => t).Take(numberToCount.Value).ToList();
            }

            return times.Count == 0 ? (TimeStamp?)null : new TimeStamp((long)times.Average(t => t.LongValue));
        }
    }
}
