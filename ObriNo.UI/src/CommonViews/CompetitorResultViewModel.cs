/*
 * Holds one result row as settable properties and adds one calculation. Each property keeps its
 * value in its own field and is written through the base class's Set. Formatted texts such as
 * FormattedPosition and FormattedPositionChanged are stored beside the raw values and are not
 * derived from them here. CalculateRemainingTime reads Duration, StartTimeOffset and the base
 * class's NumberOfLaps, so these should be set before it runs, and it writes RemainingTime. That
 * text changes only when the method is called again.
 */
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Modules.Timing;

namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// One competitor's row in a session's live or confirmed result: the competitor status plus
    /// laps, times, gaps, sectors, grid place and points, filled by the result mappers.
    /// </summary>
    public class CompetitorResultViewModel : CompetitorStatusViewModel
    {
        /// <summary>
        /// Backing fields, one per property below; each is written only by its property's setter.
        /// </summary>
        private int _positionChanged;
        private string _formattedPositionChanged;
        private string _formattedPosition;
        private bool _isOnCurrentLap;
        private int _raceClassId;
        private TimeStampViewModel _raceTime;
        private TimeStampViewModel _lastLaptime;
        private TimeStampViewModel _bestLaptime;
        private short? _bestLapNumber;
        private TimeStampViewModel _averageLapTime;
        private TimeStampViewModel _secondBestLapTime;
        private TimeStampViewModel _thirdBestLapTime;
        private string _behind;
        private string _gap;
        private TimeStamp _overdueThreshold;
        private TimeStamp _estimatedLaptime;
        private bool _isOverdue;
        private bool _isCurrentLapPBestLap;
        private bool _isBestLapInRace;
        private bool _isCurrentLapNewRecord;
        private bool _isBestLapNewRecord;
        private bool _isBestLapBestInRace;
        private TimeStamp? _startTimeOffset;
        private SessionDuration _duration;
        private TimeStampViewModel _sector1Time;
        private bool _isBestSector1;
        private bool _isPBestSector1;
        private TimeStampViewModel _sector2Time;
        private bool _isBestSector2;
        private bool _isPBestSector2;
        private TimeStampViewModel _sector3Time;
        private bool _isBestSector3;
        private bool _isPBestSector3;
        private string _gridAlignment;
        private GridStatus _gridStatus;
        private bool _takenChequered;
        private int _numberOfStops;
        private bool _isMember;
        private string _novice;
        private string _qualification;
        private short? _lapAdjustment;
        private double _points;
        private bool _mustCountHeatPoints;
        private double _champPoints;
        private bool _mustCountChampPoints;
        private string _penalty;
        private bool _finisher;
        private double _finisherCalc;

        /// <summary>
        /// This is the raw change in position. It is kept apart from FormattedPositionChanged, and
        /// setting one leaves the other as it was.
        /// </summary>
        public int PositionChanged
        {
            get => _positionChanged;
            set => Set(ref _positionChanged, value);
        }

        public string FormattedPositionChanged
        {
            get => _formattedPositionChanged;
            set => Set(ref _formattedPositionChanged, value);
        }

        /// <summary>
        /// Text set by the caller; nothing here formats it.
        /// </summary>
        public string FormattedPosition
        {
            get => _formattedPosition;
            set => Set(ref _formattedPosition, value);
        }

        public bool IsOnCurrentLap
        {
            get => _isOnCurrentLap;
            set => Set(ref _isOnCurrentLap, value);
        }

        public int RaceClassId
        {
            get => _raceClassId;
            set => Set(ref _raceClassId, value);
        }

        /// <summary>
        /// A TimeStampViewModel carries its class's precision, so this time shows to that
        /// precision, and as empty text when it holds no time.
        /// </summary>
        public TimeStampViewModel RaceTime
        {
            get => _raceTime;
            set => Set(ref _raceTime, value);
        }

        public TimeStampViewModel LastLaptime
        {
            get => _lastLaptime;
            set => Set(ref _lastLaptime, value);
        }

        public TimeStampViewModel BestLaptime
        {
            get => _bestLaptime;
            set => Set(ref _bestLaptime, value);
        }

        public short? BestLapNumber
        {
            get => _bestLapNumber;
            set => Set(ref _bestLapNumber, value);
        }

        public TimeStampViewModel AverageLapTime
        {
            get => _averageLapTime;
            set => Set(ref _averageLapTime, value);
        }

        public TimeStampViewModel SecondBestLapTime
        {
            get => _secondBestLapTime;
            set => Set(ref _secondBestLapTime, value);
        }

        public TimeStampViewModel ThirdBestLapTime
        {
            get => _thirdBestLapTime;
            set => Set(ref _thirdBestLapTime, value);
        }

        public string Behind
        {
            get => _behind;
            set => Set(ref _behind, value);
        }

        public string Gap
        {
            get => _gap;
            set => Set(ref _gap, value);
        }

        /// <summary>
        /// Non-nullable: until it is set, it holds the default struct, which equals TimeStamp.Zero
        /// (0 ms).
        /// </summary>
        public TimeStamp OverdueThreshold
        {
            get => _overdueThreshold;
            set => Set(ref _overdueThreshold, value);
        }

        public TimeStamp EstimatedLaptime
        {
            get => _estimatedLaptime;
            set => Set(ref _estimatedLaptime, value);
        }

        /// <summary>
        /// Only stored here; nothing in this class works it out from OverdueThreshold or
        /// EstimatedLaptime.
        /// </summary>
        public bool IsOverdue
        {
            get => _isOverdue;
            set => Set(ref _isOverdue, value);
        }

        /// <summary>
        /// A highlight flag set by the caller; none of these flags is derived from the lap times in
        /// this class.
        /// </summary>
        public bool IsCurrentLapPBestLap
        {
            get => _isCurrentLapPBestLap;
            set => Set(ref _isCurrentLapPBestLap, value);
        }

        public bool IsBestLapInRace
        {
            get => _isBestLapInRace;
            set => Set(ref _isBestLapInRace, value);
        }

        public bool IsCurrentLapNewRecord
        {
            get => _isCurrentLapNewRecord;
            set => Set(ref _isCurrentLapNewRecord, value);
        }

        public bool IsBestLapNewRecord
        {
            get => _isBestLapNewRecord;
            set => Set(ref _isBestLapNewRecord, value);
        }

        public bool IsBestLapBestInRace
        {
            get => _isBestLapBestInRace;
            set => Set(ref _isBestLapBestInRace, value);
        }

        /// <summary>
        /// CalculateRemainingTime adds this to the duration, so a competitor starting 30 s into the
        /// session gets 30 s more. When it is null, a timed run's remaining text is empty.
        /// </summary>
        public TimeStamp? StartTimeOffset
        {
            get => _startTimeOffset;
            set => Set(ref _startTimeOffset, value);
        }

        /// <summary>
        /// When null, CalculateRemainingTime writes empty text; otherwise its Units picks a count
        /// of laps or a time.
        /// </summary>
        public SessionDuration Duration
        {
            get => _duration;
            set => Set(ref _duration, value);
        }

        /// <summary>
        /// The best and personal-best flags of each sector are separate from its time, so setting
        /// Sector1Time leaves them unchanged.
        /// </summary>
        public TimeStampViewModel Sector1Time
        {
            get => _sector1Time;
            set => Set(ref _sector1Time, value);
        }

        public bool IsBestSector1
        {
            get => _isBestSector1;
            set => Set(ref _isBestSector1, value);
        }

        public bool IsPBestSector1
        {
            get => _isPBestSector1;
            set => Set(ref _isPBestSector1, value);
        }

        public TimeStampViewModel Sector2Time
        {
            get => _sector2Time;
            set => Set(ref _sector2Time, value);
        }

        public bool IsBestSector2
        {
            get => _isBestSector2;
            set => Set(ref _isBestSector2, value);
        }

        public bool IsPBestSector2
        {
            get => _isPBestSector2;
            set => Set(ref _isPBestSector2, value);
        }

        public TimeStampViewModel Sector3Time
        {
            get => _sector3Time;
            set => Set(ref _sector3Time, value);
        }

        public bool IsBestSector3
        {
            get => _isBestSector3;
            set => Set(ref _isBestSector3, value);
        }

        public bool IsPBestSector3
        {
            get => _isPBestSector3;
            set => Set(ref _isPBestSector3, value);
        }

        public string GridAlignment
        {
            get => _gridAlignment;
            set => Set(ref _gridAlignment, value);
        }

        public GridStatus GridStatus
        {
            get => _gridStatus;
            set => Set(ref _gridStatus, value);
        }

        public bool TakenChequered
        {
            get => _takenChequered;
            set => Set(ref _takenChequered, value);
        }

        public int NumberOfStops
        {
            get => _numberOfStops;
            set => Set(ref _numberOfStops, value);
        }

        public bool IsMember
        {
            get => _isMember;
            set => Set(ref _isMember, value);
        }

        public string Novice
        {
            get => _novice;
            set => Set(ref _novice, value);
        }

        public string Qualification
        {
            get => _qualification;
            set => Set(ref _qualification, value);
        }

        public short? LapAdjustment
        {
            get => _lapAdjustment;
            set => Set(ref _lapAdjustment, value);
        }

        /// <summary>
        /// Points and the MustCount flags are stored side by side; nothing here uses the flags to
        /// change the points.
        /// </summary>
        public double Points
        {
            get => _points;
            set => Set(ref _points, value);
        }

        public bool MustCountHeatPoints
        {
            get => _mustCountHeatPoints;
            set => Set(ref _mustCountHeatPoints, value);
        }

        public double ChampPoints
        {
            get => _champPoints;
            set => Set(ref _champPoints, value);
        }

        public bool MustCountChampPoints
        {
            get => _mustCountChampPoints;
            set => Set(ref _mustCountChampPoints, value);
        }

        public string Penalty
        {
            get => _penalty;
            set => Set(ref _penalty, value);
        }

        /// <summary>
        /// Finisher and FinisherCalc are independent values; this class derives neither one from
        /// the other.
        /// </summary>
        public bool Finisher
        {
            get => _finisher;
            set => Set(ref _finisher, value);
        }

        public double FinisherCalc
        {
            get => _finisherCalc;
            set => Set(ref _finisherCalc, value);
        }

        /// <summary>
        /// Backing fields for the two text properties below.
        /// </summary>
        private string _remainingTime;
        private string _testerStatus;

        /// <summary>
        /// Overwritten on every CalculateRemainingTime call, including with empty text.
        /// </summary>
        public string RemainingTime
        {
            get => _remainingTime;
            set => Set(ref _remainingTime, value);
        }

        /// <summary>
        /// Text set only by callers; CalculateRemainingTime does not touch it.
        /// </summary>
        public string TesterStatus
        {
            get => _testerStatus;
            set => Set(ref _testerStatus, value);
        }

        /// <summary>
        /// Builds the remaining-time text: laps left for lap-based runs, otherwise time left from
        /// this competitor's start. With no Duration, or a timed run with no start offset, the
        /// text becomes empty.
        /// </summary>
        public void CalculateRemainingTime(TimeStamp sessionTime)
        {
            // Stays empty when no branch applies, so a missing Duration or start offset clears any
            // older text.
            var remainingTime = string.Empty;
            // For a lap-based run, the laps left are counted against the laps completed so far.
            if (Duration != null && Duration.Units == SessionDuration.Unit.Laps)
            {
                // A null lap count is treated as 0, and overshoot is clamped. With Laps 10, seven
                // laps done gives 3, twelve done gives 0, and none done gives 10.
                var diff = Math.Max(0, Duration.Laps - (NumberOfLaps ?? 0));
                // Singular only for exactly one: 1 Lap, but 0 Laps and 3 Laps.
                remainingTime = $"{diff} {(diff == 1 ? "Lap" : "Laps")}";
            }
            else if (Duration != null)
            {
                // Without an offset there is no start to measure from, so the text stays empty.
                if (StartTimeOffset.HasValue)
                {
                    // Remaining = duration + start offset - session time. For a 15:00 run with a
                    // 30 s offset and the session at 5:00, that is 900000 + 30000 - 300000 =
                    // 630000 ms.
                    TimeStamp tod = Duration.ToTimeStamp() + StartTimeOffset.Value - sessionTime;
                    // A time past the end shows a bare 0 rather than a negative time. Exactly 0 ms
                    // is not below zero and shows 0:00. 630000 ms shows 10:30, because minutes are
                    // always shown.
                    remainingTime = tod.TotalSeconds < 0 ? "0" : tod.ToShortTimeString();
                }
            }

            // There is one assignment at the end, so each call updates the property once,
            // whichever branch ran.
            RemainingTime = remainingTime;
        }
    }
}
