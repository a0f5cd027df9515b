/*
 * Collects one competitor's results across numbered sessions or merges, and derives standings data
 * from them: summed heat and championship points, per-slot breakdown text, best, second-best and
 * average laps, and a Qualification. Each AddResult call maps its input to a nested Result through
 * MapResult. It writes the points and the formatted text into 1-based slots of parallel lists,
 * appends the Result, and then rebuilds the lap summaries from every Result held so far. The point
 * scheme fixed at construction decides whether TotalPoints and IndividualScores read the heat list
 * or the championship list. BestLaps and SecondBestLaps stay null until the first AddResult call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    public class CompetitorHeatResult
    {
        private readonly PointSchemeType _pointSchemeType;
        /// <summary>
        /// Null when built from a transponder number alone; ToQualification then falls back to the
        /// transponder-only Qualification.
        /// </summary>
        private readonly EventCompetitor _eventCompetitor;
        private readonly List<Result> _results;
        /// <summary>
        /// These three lists are parallel, indexed by session or merge index minus one; gaps left
        /// by skipped indexes hold null or "-".
        /// </summary>
        private readonly List<double?> _heatPoints = new List<double?>();
        private readonly List<double?> _champPoints = new List<double?>();
        private readonly List<string> _resultBreakdown = new List<string>();

        /// <summary>
        /// Shared by both public constructors so that the scheme and an empty result list are
        /// always set.
        /// </summary>
        private CompetitorHeatResult(PointSchemeType pointSchemeType)
        {
            _pointSchemeType = pointSchemeType;
            _results = new List<Result>();
        }

        public CompetitorHeatResult(EventCompetitor competitor, PointSchemeType pointSchemeType)
            : this(pointSchemeType)
        {
            _eventCompetitor = competitor;

            CompetitorNumber = competitor.Number;
            CompetitorName = competitor.Name;
            ClassCode = competitor.RaceClass.Code;
            SubClass = competitor.SubClass;
            Group = competitor.Group;
            ExcludedFromMeeting = competitor.ExcludedFromMeeting.IsTrue();
            TransponderNumber = competitor.TransponderNumber;
        }

        /// <summary>
        /// For a transponder with no event competitor, the name, number, class and group are left
        /// unset.
        /// </summary>
        public CompetitorHeatResult(int transponderNumber, PointSchemeType pointSchemeType)
            : this(pointSchemeType)
        {
            TransponderNumber = transponderNumber;
        }

        /// <summary>
        /// Null slots, whether from padding or from results without points, are skipped, and the
        /// sum is 0 when none is set; for example, [3, null, 5] gives 8.
        /// </summary>
        public double HeatPoints => _heatPoints.Any(x => x.HasValue)
                                        ? _heatPoints.Where(x => x.HasValue).Select(x => x.Value).Sum()
                                        : (double)0;

        public double ChampPoints => _champPoints.Any(x => x.HasValue)
                                        ? _champPoints.Where(x => x.HasValue).Select(x => x.Value).Sum()
                                        : (double)0;

        /// <summary>
        /// Any scheme other than Champ reads the heat points.
        /// </summary>
        public double TotalPoints => _pointSchemeType == PointSchemeType.Champ
                                        ? ChampPoints
                                        : HeatPoints;

        public IEnumerable<string> QualifyingBreakdown => _resultBreakdown;

        /// <summary>
        /// Read-only wrapper over the live list, so it shows slots added later.
        /// </summary>
        public IReadOnlyCollection<double?> IndividualScores => (_pointSchemeType == PointSchemeType.Champ ? _champPoints : _heatPoints).AsReadOnly();

        public double BestPoints { get; set; }

        public string ClassCode { get; }

        public string TiebreakText { get; set; }

        public IReadOnlyCollection<Result> Results => _results;

        /// <summary>
        /// Positive times come first, fastest to slowest, then zero times; a time below zero
        /// appears in neither part.
        /// </summary>
        public IEnumerable<LapInfo> BestLaps { get; private set; }

        private List<LapInfo> SecondBestLaps { get; set; }

        /// <summary>
        /// Returns the default LapInfo when there are no results, but throws if read before any
        /// AddResult, because BestLaps is still null.
        /// </summary>
        public LapInfo BestLap => BestLaps.FirstOrDefault();

        /// <summary>
        /// Null when the pooled lap list has fewer than two entries, for example one result with no
        /// second-best lap; it also needs a prior AddResult.
        /// </summary>
        public LapInfo? SecondBestLap => SecondBestLaps.Count > 0 ? SecondBestLaps[0] : (LapInfo?)null;

        public LapInfo AverageLapTime { get; set; }

        public int TransponderNumber { get; }

        public string CompetitorNumber { get; }

        public string CompetitorName { get; }

        public string SubClass { get; }

        public bool ExcludedFromMeeting { get; }

        public CompetitorGroup Group { get; }

        public TimeStamp? QualifyingTime { get; set; }

        /// <summary>
        /// The sessionIndex is 1-based, and 0 or less makes the slot write throw
        /// ArgumentOutOfRangeException. Repeating an index overwrites that slot's points and text
        /// but appends a second Result, so the lap summaries consider both.
        /// </summary>
        public void AddResult(int sessionIndex, TimeStamp sessionBestLaptime, ConfirmedResult result, Func<Result, string> resultFormatter)
        {
            // Example: with one slot filled and sessionIndex 3, two nulls are added, slot 2 is
            // then overwritten, and slot 1 stays null.
            while (_heatPoints.Count < sessionIndex)
            {
                _heatPoints.Add(null);
            }

            _heatPoints[sessionIndex - 1] = result.HeatPoints;

            while (_champPoints.Count < sessionIndex)
            {
                _champPoints.Add(null);
            }

            _champPoints[sessionIndex - 1] = result.ChampPoints;

            while (_resultBreakdown.Count < sessionIndex)
            {
                _resultBreakdown.Add("-");
            }

            // The formatter sees the mapped Result, and its text fills the same slot as the
            // points.
            Result heatResult = MapResult(sessionIndex, result, sessionBestLaptime);
            _resultBreakdown[sessionIndex - 1] = resultFormatter(heatResult);

            _results.Add(heatResult);

            // Rebuilt from every Result on each call, so the summaries don't depend on the order
            // in which results arrive.
            var allResults = Results
                .OrderBy(r => r.BestLaptime)
                .Select(r => new LapInfo(r.BestLaptime, r.BestLapNumber, r.BestLapTimestamp, r.IsExcluded, r.ExclusionCode, r.SessionIndex, r.Position, r.SessionBestLapTime))
                .ToList();

            // Moves zero best times behind all positive ones, so BestLap is the fastest positive
            // lap whenever one exists.
            BestLaps = allResults.Where(x => x.Laptime > TimeStamp.Zero).Concat(allResults.Where(x => x.Laptime == TimeStamp.Zero)).ToList();
            // Pools every session's best lap with each positive second-best lap, sorts them and
            // drops the fastest. For example, session 1 best 60.0 and second 60.5, plus session 2
            // best 60.2, sorts to 60.0, 60.2, 60.5, and the second best is 60.2. Zero best times
            // are not moved to the end here.
            SecondBestLaps = allResults.Concat(Results.Where(r => r.SecondBestLaptime.HasValue && r.SecondBestLaptime.Value > TimeStamp.Zero)
                                    .Select(r => new LapInfo(
                                            r.SecondBestLaptime.Value,
                                            r.SecondBestLapNumber.GetValueOrDefault(),
                                            TimeStamp.Zero,
                                            r.IsExcluded,
                                            r.ExclusionCode,
                                            r.SessionIndex,
                                            r.Position,
                                            r.SessionBestLapTime)))
                        .OrderBy(r => r.Laptime)
                        .Skip(1)
                        .ToList();

            // Picks the fastest positive average across all results, or the default LapInfo when
            // there is none; lap number 0 and timestamp Zero fill fields that an average doesn't
            // have.
            AverageLapTime = Results
                .Where(r => r.AverageLapTime != null && r.AverageLapTime > TimeStamp.Zero)
                .Select(r => new LapInfo(r.AverageLapTime.Value, 0, TimeStamp.Zero, r.IsExcluded, r.ExclusionCode, r.SessionIndex, r.Position, r.SessionBestLapTime))
                .OrderBy(r => r.Laptime)
                .FirstOrDefault();
        }

        /// <summary>
        /// Same slot handling as the session overload, but AverageLapTime is not recomputed here
        /// and keeps its last value.
        /// </summary>
        public void AddResult(int mergeIndex, TimeStamp sessionBestLaptime, MergeResult result, Func<Result, string> resultFormatter)
        {
            while (_heatPoints.Count < mergeIndex)
            {
                _heatPoints.Add(null);
            }

            _heatPoints[mergeIndex - 1] = result.HeatPoints;

            while (_champPoints.Count < mergeIndex)
            {
                _champPoints.Add(null);
            }

            _champPoints[mergeIndex - 1] = result.ChampPoints;

            while (_resultBreakdown.Count < mergeIndex)
            {
                _resultBreakdown.Add("-");
            }

            Result heatResult = MapResult(mergeIndex, result, sessionBestLaptime);
            _resultBreakdown[mergeIndex - 1] = resultFormatter(heatResult);

            _results.Add(heatResult);

            // The same best and second-best derivation as the session overload, applied to merged
            // rows.
            var allResults = Results
                .OrderBy(r => r.BestLaptime)
                .Select(r => new LapInfo(r.BestLaptime, r.BestLapNumber, r.BestLapTimestamp, r.IsExcluded, r.ExclusionCode, r.SessionIndex, r.Position, r.SessionBestLapTime))
                .ToList();

            BestLaps = allResults.Where(x => x.Laptime > TimeStamp.Zero).Concat(allResults.Where(x => x.Laptime == TimeStamp.Zero)).ToList();
            SecondBestLaps = allResults.Concat(Results.Where(r => r.SecondBestLaptime.HasValue && r.SecondBestLaptime.Value > TimeStamp.Zero)
                                    .Select(r => new LapInfo(
                                            r.SecondBestLaptime.Value,
                                            r.SecondBestLapNumber.GetValueOrDefault(),
                                            TimeStamp.Zero,
                                            r.IsExcluded,
                                            r.ExclusionCode,
                                            r.SessionIndex,
                                            r.Position,
                                            r.SessionBestLapTime)))
                        .OrderBy(r => r.Laptime)
                        .Skip(1)
                        .ToList();
        }

        /// <summary>
        /// Drivers come from the first added Result's RaceCompetitor. Merge-mapped results carry
        /// none, so a competitor whose first result is a merge gets an empty driver list.
        /// </summary>
        public Qualification ToQualification(short position, string qualificationText, IEnumerable<string> qualificationBreakdown)
        {
            RaceCompetitor firstRaceCompetitor = Results != null && Results.Count > 0
                                                     ? Results.Select(x => x.RaceCompetitor).FirstOrDefault()
                                                     : null;

            IEnumerable<string> drivers = firstRaceCompetitor != null
                                              ? firstRaceCompetitor.Drivers
                                              : Enumerable.Empty<string>();

            // With an event competitor, the full Qualification form is built with the drivers.
            // Otherwise only the transponder, the position and the texts are passed, and the
            // breakdown argument is used rather than QualifyingBreakdown.
            if (_eventCompetitor != null)
            {
                return new Qualification(
                    _eventCompetitor,
                    position,
                    qualificationText,
                    qualificationBreakdown,
                    drivers,
                    false,
                    false,
                    false);
            }

            return new Qualification(
                TransponderNumber,
                position,
                qualificationText,
                qualificationBreakdown);
        }

        /// <summary>
        /// A field-for-field copy from the confirmed result; it reads Session.ScheduledStartTime,
        /// so the result must carry a Session.
        /// </summary>
        private static Result MapResult(int sessionIndex, ConfirmedResult confirmedResult, TimeStamp sessionBestLapTime)
        {
            return new Result(
                sessionIndex: sessionIndex,
                raceCompetitor: confirmedResult.RaceCompetitor,
                bestLaptime: confirmedResult.BestLapTime,
                bestLapNumber: confirmedResult.BestLapNumber,
                secondBestLaptime: confirmedResult.SecondBestLapTime,
                secondBestLapNumber: confirmedResult.SecondBestLapNumber,
                bestLapTimestamp: confirmedResult.BestLapTimestamp,
                isExcluded: confirmedResult.IsExcluded,
                exclusionCode: confirmedResult.ExclusionCode,
                position: confirmedResult.Position,
                formattedPosition: confirmedResult.FormattedPosition,
                heatPoints: confirmedResult.HeatPoints,
                champPoints: confirmedResult.ChampPoints,
                scheduledStartTime: confirmedResult.Session.ScheduledStartTime,
                starter: confirmedResult.Starter,
                gridPosition: confirmedResult.GridPosition,
                raceTime: confirmedResult.RaceTime,
                laps: confirmedResult.Laps,
                sessionBestLapTime: sessionBestLapTime,
                averageLapTime: confirmedResult.AverageLapTime);
        }

        private static Result MapResult(int sessionIndex, MergeResult mergeResult, TimeStamp sessionBestLapTime)
        {
            // The tuple gives laps as Item1 and race time as Item2; a null tuple yields 0 laps and
            // no race time.
            Tuple<short, TimeStamp> bestRaceTime = mergeResult.BestRaceTime(MergeTiebreakApplication.Both);
            // Merged rows carry no lap detail: a missing best lap becomes Zero, there is no second
            // best, they are never excluded, and they always count as a starter.
            return new Result(
                sessionIndex: sessionIndex,
                raceCompetitor: null,
                bestLaptime: mergeResult.BestLapTime ?? TimeStamp.Zero,
                bestLapNumber: default,
                secondBestLaptime: null,
                secondBestLapNumber: null,
                bestLapTimestamp: TimeStamp.Zero,
                isExcluded: false,
                exclusionCode: "",
                position: (short)mergeResult.Position,
                formattedPosition: mergeResult.Position.ToPosition(),
                heatPoints: mergeResult.HeatPoints,
                champPoints: mergeResult.ChampPoints,
                scheduledStartTime: mergeResult.LastSession?.ScheduledStartTime,
                starter: true,
                gridPosition: default,
                raceTime: bestRaceTime?.Item2,
                laps: bestRaceTime?.Item1 ?? 0,
                sessionBestLapTime: sessionBestLapTime,
                averageLapTime: null);
        }

        /// <summary>
        /// One session or merge row per competitor. Starter, grid, race time and laps can be
        /// changed within the assembly, and AverageLapTime from anywhere.
        /// </summary>
        public class Result
        {
            public Result(int sessionIndex, RaceCompetitor raceCompetitor, TimeStamp bestLaptime, int bestLapNumber, TimeStamp? secondBestLaptime, int? secondBestLapNumber, TimeStamp bestLapTimestamp, bool isExcluded, string exclusionCode, short position, string formattedPosition, double? heatPoints, double? champPoints, DateTime? scheduledStartTime, bool starter, int gridPosition, TimeStamp? raceTime, int laps, TimeStamp sessionBestLapTime, TimeStamp? averageLapTime)
            {
                SessionIndex = sessionIndex;
                RaceCompetitor = raceCompetitor;
                BestLaptime = bestLaptime;
                BestLapNumber = bestLapNumber;
                SecondBestLaptime = secondBestLaptime;
                SecondBestLapNumber = secondBestLapNumber;
                BestLapTimestamp = bestLapTimestamp;
                IsExcluded = isExcluded;
                ExclusionCode = exclusionCode;
                Position = position;
                FormattedPosition = formattedPosition;
                HeatPoints = heatPoints;
                ChampPoints = champPoints;
                ScheduledStartTime = scheduledStartTime;
                Starter = starter;
                GridPosition = gridPosition;
                RaceTime = raceTime;
                Laps = laps;
                SessionBestLapTime = sessionBestLapTime;
                AverageLapTime = averageLapTime;
            }

            /// <summary>
            /// The 1-based index that was passed to AddResult.
            /// </summary>
            public int SessionIndex { get; }

            public TimeStamp SessionBestLapTime { get; }

            public RaceCompetitor RaceCompetitor { get; }

            public TimeStamp BestLaptime { get; }

            public int BestLapNumber { get; }

            public TimeStamp? SecondBestLaptime { get; }

            public int? SecondBestLapNumber { get; }

            public TimeStamp BestLapTimestamp { get; }

            public bool IsExcluded { get; }

            public string ExclusionCode { get; }

            public short Position { get; }

            public string FormattedPosition { get; }

            public double? HeatPoints { get; }

            public double? ChampPoints { get; }

            public DateTime? ScheduledStartTime { get; }

            public bool Starter { get; internal set; }

            public int GridPosition { get; internal set; }

            public TimeStamp? RaceTime { get; internal set; }

            public int Laps { get; internal set; }

            public TimeStamp? AverageLapTime { get; set; }
        }
    }
}
