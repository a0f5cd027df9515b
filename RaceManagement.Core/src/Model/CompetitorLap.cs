using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// One lap of one competitor (or of an unknown transponder), worked out from its passings:
    /// from the start/finish crossing that began it to the one that ended it, with the sector and
    /// pit loops crossed in between. A lap with no ending crossing yet is incomplete.
    /// </summary>
    public class CompetitorLap
    {
        /// <summary>
        /// A lap whose crossing gave fewer hits than this reads as a weak transponder signal.
        /// </summary>
        private const short LowSignalHits = 5;

        private readonly IReadOnlyList<Passing> _passings;

        /// <summary>
        /// Where the lap started when no crossing began it, such as the race start for lap 1.
        /// </summary>
        private readonly TimeStamp? _startTimestamp;

        public CompetitorLap(
            Session session,
            RaceCompetitor raceCompetitor,
            int transponder,
            int displayTransponder,
            int lapNumber,
            LapStatus status,
            Passing startPassing,
            Passing endPassing,
            IReadOnlyList<Passing> passings,
            TimeStamp? startTimestamp = null)
        {
            _startTimestamp = startTimestamp;
            Session = session;
            RaceCompetitor = raceCompetitor;
            Transponder = transponder;
            DisplayTransponder = displayTransponder;
            LapNumber = lapNumber;
            Status = status;
            StartPassing = startPassing == null ? null : new OffsetPassing(startPassing);
            EndPassing = endPassing == null ? null : new OffsetPassing(endPassing);
            _passings = passings ?? new List<Passing>();
            SectorTimes = BuildSectorTimes();
        }

        public Session Session { get; }
        public RaceCompetitor RaceCompetitor { get; }
        public int Transponder { get; }
        public int DisplayTransponder { get; }
        public int LapNumber { get; }
        public LapStatus Status { get; set; }
        public OffsetPassing StartPassing { get; }
        public OffsetPassing EndPassing { get; }

        /// <summary>
        /// The passings crossed during the lap, the ending crossing included.
        /// </summary>
        public IReadOnlyList<Passing> Passings => _passings;

        public IReadOnlyList<LapSectorTime> SectorTimes { get; }

        public int NumberOfSectors => SectorTimes.Count;

        /// <summary>
        /// The lap's sector times, looked up by sector number.
        /// </summary>
        public CompetitorLapTimes LapTimes => new CompetitorLapTimes(SectorTimes);

        /// <summary>
        /// The time of the given sector (1 for the first), or null when it was not timed.
        /// </summary>
        public TimeStamp? GetSectorTime(int sectorNumber) => LapTimes.GetSectorTime(sectorNumber).Item1;

        /// <summary>
        /// The lap time before this one, as the guess for how long this one takes.
        /// </summary>
        public TimeStamp? EstimatedLaptime { get; set; }

        /// <summary>
        /// Much longer than the competitor's usual lap, so a crossing may have been missed.
        /// </summary>
        public bool PossibleDoubleLap { get; set; }

        /// <summary>
        /// The last lap before the start on a formation run.
        /// </summary>
        public bool IsFinalFormationLap { get; set; }

        public bool IsComplete => EndPassing != null;
        public bool IsTransponder => Transponder > 0;
        public int RaceCompetitorId => RaceCompetitor?.Id ?? -DisplayTransponder;
        public int EventCompetitorId => RaceCompetitor?.EventCompetitorId ?? 0;
        public string CompetitorName => RaceCompetitor?.CompetitorName;
        public string CompetitorNumber => RaceCompetitor != null ? RaceCompetitor.CompetitorNumber : DisplayTransponder.ToString();
        public string ClassCode => RaceCompetitor?.RaceClassCode;
        public string KartNumber => RaceCompetitor?.KartNumber;
        public int? KartId => RaceCompetitor?.Karts?.FirstOrDefault()?.Id;

        private Passing LastPassing => EndPassing?.Passing ?? _passings.LastOrDefault() ?? StartPassing?.Passing;

        public RawTimeStamp StartRawTimestamp => StartPassing?.PrimaryRawTimestamp.Item1 ?? RawTimeStamp.Zero;
        public TimeStamp StartTimestamp => StartPassing == null && _startTimestamp.HasValue ? _startTimestamp.Value : StartRawTimestamp.ToTimeStamp();

        public RawTimeStamp EarliestRawTimestamp =>
            AllPassings().Select(p => p.PrimaryRawTimestamp.Item1).DefaultIfEmpty(RawTimeStamp.Zero).Min();

        public RawTimeStamp LatestRawTimestamp =>
            AllPassings().Select(p => p.PrimaryRawTimestamp.Item1).DefaultIfEmpty(RawTimeStamp.Zero).Max();

        /// <summary>
        /// The crossing of the start/finish line that began the lap, or that ended it for the
        /// first record of a competitor.
        /// </summary>
        public RawTimeStamp EarliestSfRawTimestamp => StartPassing?.PrimaryRawTimestamp.Item1 ?? LatestSfRawTimestamp;
        public TimeStamp EarliestSfTimestamp => EarliestSfRawTimestamp.ToTimeStamp();

        public RawTimeStamp LatestSfRawTimestamp => EndPassing?.PrimaryRawTimestamp.Item1 ?? StartRawTimestamp;
        public TimeStamp LatestSfTimestamp => LatestSfRawTimestamp.ToTimeStamp();

        public TimeStamp LatestPrimarySfTimestamp => LatestSfTimestamp;
        public RawTimeStamp LatestPrimarySfRawTimestamp => LatestSfRawTimestamp;

        /// <summary>
        /// The transponder time of the ending crossing when a photocell time replaced it.
        /// </summary>
        public RawTimeStamp? LatestAuxSfRawTimestamp => EndPassing?.Passing?.FallbackRawTimestamp?.Item1;
        public TimeStamp? LatestAuxSfTimestamp => LatestAuxSfRawTimestamp?.ToTimeStamp();

        public TimeStamp EndTimestamp => IsComplete ? LatestSfTimestamp : LatestRawTimestamp.ToTimeStamp();

        public TimeStamp? SessionRaceTime =>
            Session?.RaceStartTimestamp != null && IsComplete ? LatestSfTimestamp - Session.RaceStartTimestamp.Value : (TimeStamp?)null;

        public DateTime? TimeOfDay => EndPassing?.Time;

        /// <summary>
        /// The lap time from the primary (photocell when matched) times, and from the transponder
        /// times when both ends have them.
        /// </summary>
        public LapTime LapTime
        {
            get
            {
                if (IsComplete && StartPassing == null && _startTimestamp.HasValue)
                {
                    var end1 = EndPassing.Passing;
                    return new LapTime(end1.PrimaryTimestamp.Item2, end1.PrimaryTimestamp.Item1 - _startTimestamp.Value, end1.PrimaryTimestamp.Item1, null, null);
                }

                if (!IsComplete || StartPassing == null)
                {
                    return new LapTime(TimingSource.Passing, null, IsComplete ? LatestSfTimestamp : (TimeStamp?)null, null, null);
                }

                var start = StartPassing.Passing;
                var end = EndPassing.Passing;
                var primary = end.PrimaryTimestamp.Item1 - start.PrimaryTimestamp.Item1;
                TimeStamp? fallback = null;
                TimeStamp? fallbackTimestamp = null;
                if (end.FallbackTimestamp.HasValue || start.FallbackTimestamp.HasValue)
                {
                    fallback = end.RawTimestamp.ToTimeStamp() - start.RawTimestamp.ToTimeStamp();
                    fallbackTimestamp = end.RawTimestamp.ToTimeStamp();
                }

                return new LapTime(end.PrimaryTimestamp.Item2, primary, end.PrimaryTimestamp.Item1, fallback, fallbackTimestamp);
            }
        }

        public bool DidFallback => LapTime.Fallback;
        public bool LapTimeDisallowed => EndPassing?.Passing?.LapTimeDisallowed ?? false;
        public PassingSource Source => LastPassing?.Source ?? PassingSource.Transponder;
        public bool LowBattery => LastPassing?.LowBattery ?? false;
        public TyreType TyreType => LastPassing?.TyreType ?? default(TyreType);
        public bool IsYellowFlag => LastPassing?.IsYellowFlag ?? false;
        public short LatestHits => LastPassing?.Hits ?? 0;
        public decimal LatestFormattedSignal => (decimal)Math.Round(LastPassing?.Signal ?? 0, 1);

        public AuxInput LatestAuxInput => EndPassing?.Passing?.AuxInputs.FirstOrDefault(a => !a.Discarded);
        public long? AuxInputId => LatestAuxInput?.Id;
        public AuxInputFlag AuxInputFlags => LatestAuxInput?.Flags ?? AuxInputFlag.None;

        /// <summary>
        /// The lap ended in the pit lane.
        /// </summary>
        public bool InPit => EndPassing?.Passing?.Loop != null && EndPassing.Passing.Loop.IsPitIn && !EndPassing.Passing.Loop.IsFinish;

        /// <summary>
        /// The lap began from the pit lane exit.
        /// </summary>
        public bool LeftPits => _passings.Any(p => p.Loop != null && p.Loop.IsPitOut);

        /// <summary>
        /// The lap went through the pit lane.
        /// </summary>
        public bool ViaPit => _passings.Any(p => p.Loop != null && p.Loop.IsPit);

        /// <summary>
        /// Entering and leaving the pit lane during the lap.
        /// </summary>
        public (OffsetPassing, OffsetPassing) StopTimeOfDays
        {
            get
            {
                var pitIn = _passings.FirstOrDefault(p => p.Loop != null && p.Loop.IsPitIn);
                var pitOut = _passings.LastOrDefault(p => p.Loop != null && p.Loop.IsPitOut);
                return (pitIn == null ? null : new OffsetPassing(pitIn), pitOut == null ? null : new OffsetPassing(pitOut));
            }
        }

        public bool TxSignalLow()
        {
            return IsTransponder && LatestHits > 0 && LatestHits < LowSignalHits;
        }

        /// <summary>
        /// A photocell time no transponder was matched to.
        /// </summary>
        public bool IsUnmatchedAux()
        {
            return RaceCompetitor == null && Transponder <= 0 && Source == PassingSource.Photocell;
        }

        /// <summary>
        /// A complete lap of about twice the competitor's usual time, which suggests a missed
        /// crossing.
        /// </summary>
        public bool IsPossibleMissedLap(TimeStamp medianLaptime, TimeStamp bestLaptime)
        {
            if (!IsComplete || LapNumber <= 0 || medianLaptime <= TimeStamp.Zero || bestLaptime <= TimeStamp.Zero)
            {
                return false;
            }

            var lapTime = LapTime.Time;
            return lapTime > medianLaptime * 1.8 && lapTime > bestLaptime * 1.9;
        }

        private IEnumerable<Passing> AllPassings()
        {
            return (StartPassing?.Passing == null ? _passings : new[] { StartPassing.Passing }.Concat(_passings)).Where(p => p != null);
        }

        private IReadOnlyList<LapSectorTime> BuildSectorTimes()
        {
            var sectors = new List<LapSectorTime>();
            var previous = StartPassing?.Passing;
            foreach (var passing in _passings.Where(p => p.Loop != null && (p.Loop.IsSector || p.Loop.IsFinish)))
            {
                TimeStamp? time = previous == null ? (TimeStamp?)null : passing.PrimaryTimestamp.Item1 - previous.PrimaryTimestamp.Item1;
                sectors.Add(new LapSectorTime(passing.Loop, time, new[]
                {
                    new SectorData(passing.PrimaryTimestamp.Item1, time, passing.Hits, passing.Signal)
                }));
                previous = passing;
            }

            return sectors;
        }

        public override string ToString()
        {
            return $"{CompetitorNumber} lap {LapNumber} {Status} {(IsComplete ? LapTime.Time.ToString() : "incomplete")}";
        }
    }
}
