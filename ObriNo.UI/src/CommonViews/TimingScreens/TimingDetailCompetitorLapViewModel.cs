/*
 * Holds one competitor's passing within a lap of the timing detail view, and AuxFlags decodes an
 * auxiliary input flag value into separate booleans. Almost every property is a field pushed
 * through NotifyObject.Set. The few derived values are the three sector strings, split out of
 * SectorTimes when it is set, and the two time-of-day strings, built from the primary and fallback
 * raw timestamps and shown only once IsComplete is true. Only the timestamp setters raise those
 * time-of-day strings, so IsComplete has to be set before the timestamps.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using System.Linq;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class TimingDetailCompetitorLapViewModel : NotifyObject, IScrollableItem
    {
        private string _competitorNumber;
        private string _formattedLapTime;
        private int _hits;
        private double _signal;
        /// <summary>
        /// Null until SectorTimes is first assigned; ToString reads it directly.
        /// </summary>
        private string[] _sectorTimes;
        private string _formattedRaceTime;

        /// <summary>
        /// Two independent LapStatus fields back Status and LapStatus; setting one leaves the other
        /// unchanged.
        /// </summary>
        private LapStatus _status;
        private LapStatus _lapStatus;
        private LapSource _source;
        private LapPitStatus _pitStatus;

        private int _transponderId;
        private bool _isUnassigned;
        private int _eventCompetitorId;
        private int _raceCompetitorId;
        private int _laps;

        private long _passingId;
        private string _formattedFallbackLaptime;
        private TimeStamp _lapTime;
        private bool _chequeredFlag;
        private bool _lowBattery;
        private TimeStamp? _fallbackTimestamp;
        private TimeStamp? _raceTime;
        private long _auxInputId;
        private TimeStamp? _primaryTimestamp;
        private bool _lowTxSignal;
        private bool _isYellowFlag;
        private string _lapHeading;
        private string _formattedS3Time;
        private string _formattedS2Time;
        private string _formattedS1Time;
        private bool _onLeadLap;

        private string _numberFgColour;
        private string _numberBgColour;

        /// <summary>
        /// The fallback raw timestamp is nullable, so "no fallback" is null. The primary raw
        /// timestamp is a plain value, and the formatter treats it as absent unless it is above
        /// RawTimeStamp.Zero.
        /// </summary>
        private RawTimeStamp? _fallbackRawTimestamp;
        private RawTimeStamp _primaryRawTimestamp;

        private string _classCode;

        private string _competitorName;

        private string _kartNumber;
        private int? _kartId;
        private bool _showGrid;
        private int _gridPosition;
        private string _gridAlignment;
        private int _lapNumber;
        private GridStatus _gridStatus;
        private string _possibleMissedLap;
        private bool _possibleDoubleLap;
        private bool _ensureInView;
        private bool _isComplete;
        private bool _lapTimeDisallowed;
        private bool _didFallback;
        private AuxFlags _auxFlags;
        private int _competitorLapIndex;

        /// <summary>
        /// Plain auto-property with no change notification, so views bound to it won't see later
        /// updates.
        /// </summary>
        public int LapSequence { get; set; }

        public int CompetitorLapIndex
        {
            get => _competitorLapIndex;
            set => Set(ref _competitorLapIndex, value);
        }

        public LapStatus LapStatus
        {
            get { return _lapStatus; }
            set { Set(ref _lapStatus, value); }
        }

        public int LapNumber
        {
            get { return _lapNumber; }
            set { Set(ref _lapNumber, value); }
        }

        public string LapHeading
        {
            get { return _lapHeading; }
            set { Set(ref _lapHeading, value); }
        }

        /// <summary>
        /// Independent flag; the grid position, status and alignment are held whatever its value.
        /// </summary>
        public bool ShowGrid
        {
            get { return _showGrid; }
            set { Set(ref _showGrid, value); }
        }

        public int GridPosition
        {
            get { return _gridPosition; }
            set { Set(ref _gridPosition, value); }
        }

        public GridStatus GridStatus
        {
            get { return _gridStatus; }
            set { Set(ref _gridStatus, value); }
        }

        public string GridAlignment
        {
            get { return _gridAlignment; }
            set { Set(ref _gridAlignment, value); }
        }

        public string CompetitorNumber
        {
            get { return _competitorNumber; }
            set { Set(ref _competitorNumber, value); }
        }

        /// <summary>
        /// Laps and LapNumber are separate fields; neither is derived from the other here.
        /// </summary>
        public int Laps
        {
            get { return _laps; }
            set { Set(ref _laps, value); }
        }

        public bool OnLeadLap
        {
            get { return _onLeadLap; }
            set { Set(ref _onLeadLap, value); }
        }

        /// <summary>
        /// Gates both FormattedPassingTimestamp and FormattedFallbackTimestamp, but its setter
        /// raises only IsComplete itself.
        /// </summary>
        public bool IsComplete
        {
            get { return _isComplete; }
            set { Set(ref _isComplete, value); }
        }


        public TimeStamp LapTime
        {
            get { return _lapTime; }
            set { Set(ref _lapTime, value); }
        }

        /// <summary>
        /// Stored separately from LapTime, and nothing here formats one from the other, so whoever
        /// sets LapTime must keep this string in step; RaceTime and FormattedRaceTime follow the
        /// same pattern.
        /// </summary>
        public string FormattedLapTime
        {
            get { return _formattedLapTime; }
            set { Set(ref _formattedLapTime, value); }
        }

        public int Hits
        {
            get { return _hits; }
            set { Set(ref _hits, value); }
        }

        public double Signal
        {
            get { return _signal; }
            set { Set(ref _signal, value); }
        }

        public bool LowTxSignal
        {
            get { return _lowTxSignal; }
            set { Set(ref _lowTxSignal, value); }
        }


        /// <summary>
        /// Requires a non-null array, since the setter reads value.Length. ["31.2", "29.8"] gives
        /// S1 "31.2", S2 "29.8" and S3 empty; entries past the third stay in SectorTimes but get no
        /// formatted property.
        /// </summary>
        public string[] SectorTimes
        {
            get { return _sectorTimes; }
            set
            {
                Set(ref _sectorTimes, value);
                FormattedS1Time = value.Length > 0 ? value[0] : string.Empty;
                FormattedS2Time = value.Length > 1 ? value[1] : string.Empty;
                FormattedS3Time = value.Length > 2 ? value[2] : string.Empty;
            }
        }

        /// <summary>
        /// Private setters: SectorTimes is the only writer of the three sector strings.
        /// </summary>
        public string FormattedS1Time
        {
            get { return _formattedS1Time; }
            private set { Set(ref _formattedS1Time, value); }
        }

        public string FormattedS2Time
        {
            get { return _formattedS2Time; }
            private set { Set(ref _formattedS2Time, value); }
        }

        public string FormattedS3Time
        {
            get { return _formattedS3Time; }
            private set { Set(ref _formattedS3Time, value); }
        }


        public string FormattedRaceTime
        {
            get { return _formattedRaceTime; }
            set { Set(ref _formattedRaceTime, value); }
        }

        public TimeStamp? RaceTime
        {
            get { return _raceTime; }
            set { Set(ref _raceTime, value); }
        }


        public RawTimeStamp PrimaryRawTimestamp
        {
            get { return _primaryRawTimestamp; }
            set
            {
                // FormattedPassingTimestamp is computed on read, so raising it here is what
                // refreshes the displayed passing time.
                Set(ref _primaryRawTimestamp, value);
                NotifyOfPropertyChange(nameof(FormattedPassingTimestamp));
            }
        }

        public string FormattedPassingTimestamp
        {
            get
            {
                // Empty unless the lap is complete and the primary timestamp is above
                // RawTimeStamp.Zero, so an unset or zero timestamp shows as blank.
                if (PrimaryRawTimestamp > RawTimeStamp.Zero && IsComplete)
                    return PrimaryRawTimestamp.ToTimeOfDayString();

                return string.Empty;
            }
        }

        /// <summary>
        /// Set independently; nothing here derives it from FallbackRawTimestamp or
        /// FallbackTimestamp.
        /// </summary>
        public bool DidFallback
        {
            get { return _didFallback; }
            set { Set(ref _didFallback, value); }
        }

        public RawTimeStamp? FallbackRawTimestamp
        {
            get { return _fallbackRawTimestamp; }
            set
            {
                Set(ref _fallbackRawTimestamp, value);
                NotifyOfPropertyChange(nameof(FormattedFallbackTimestamp));
            }
        }

        public string FormattedFallbackTimestamp
        {
            // Same rule as the primary passing time, with a null fallback also giving an empty
            // string.
            get { return FallbackRawTimestamp != null && FallbackRawTimestamp.Value > RawTimeStamp.Zero && IsComplete ? FallbackRawTimestamp.Value.ToTimeOfDayString() : string.Empty; }
        }

        /// <summary>
        /// FallbackTimestamp and PrimaryTimestamp are separate from the raw timestamps that drive
        /// the formatted strings; setting them changes no displayed time of day.
        /// </summary>
        public TimeStamp? FallbackTimestamp
        {
            get { return _fallbackTimestamp; }
            set { Set(ref _fallbackTimestamp, value); }
        }

        public TimeStamp? PrimaryTimestamp
        {
            get { return _primaryTimestamp; }
            set { Set(ref _primaryTimestamp, value); }
        }



        /// <summary>
        /// Unrelated to FormattedFallbackTimestamp: this is a lap-time string set from outside,
        /// while that one is a time of day computed from FallbackRawTimestamp.
        /// </summary>
        public string FormattedFallbackLaptime
        {
            get { return _formattedFallbackLaptime; }
            set { Set(ref _formattedFallbackLaptime, value); }
        }

        public LapStatus Status
        {
            get { return _status; }
            set { Set(ref _status, value); }
        }

        public LapSource Source
        {
            get { return _source; }
            set { Set(ref _source, value); }
        }

        public LapPitStatus PitStatus
        {
            get { return _pitStatus; }
            set { Set(ref _pitStatus, value); }
        }

        public int TransponderId
        {
            get { return _transponderId; }
            set { Set(ref _transponderId, value); }
        }

        public bool IsUnassigned
        {
            get { return _isUnassigned; }
            set { Set(ref _isUnassigned, value); }
        }

        public int EventCompetitorId
        {
            get { return _eventCompetitorId; }
            set { Set(ref _eventCompetitorId, value); }
        }

        public int RaceCompetitorId
        {
            get { return _raceCompetitorId; }
            set { Set(ref _raceCompetitorId, value); }
        }

        public long PassingId
        {
            get { return _passingId; }
            set { Set(ref _passingId, value); }
        }

        public long AuxInputId
        {
            get { return _auxInputId; }
            set { Set(ref _auxInputId, value); }
        }

        public bool LowBattery
        {
            get { return _lowBattery; }
            set { Set(ref _lowBattery, value); }
        }

        public bool ChequeredFlag
        {
            get { return _chequeredFlag; }
            set { Set(ref _chequeredFlag, value); }
        }

        public bool IsYellowFlag
        {
            get { return _isYellowFlag; }
            set { Set(ref _isYellowFlag, value); }
        }


        public string NumberFgColour
        {
            get { return _numberFgColour; }
            set { Set(ref _numberFgColour, value); }
        }

        public string NumberBgColour
        {
            get { return _numberBgColour; }
            set { Set(ref _numberBgColour, value); }
        }

        public string ClassCode
        {
            get { return _classCode; }
            set { Set(ref _classCode, value); }
        }

        public string CompetitorName
        {
            get { return _competitorName; }
            set { Set(ref _competitorName, value); }
        }

        public string KartNumber
        {
            get { return _kartNumber; }
            set { Set(ref _kartNumber, value); }
        }

        public int? KartId
        {
            get { return _kartId; }
            set { Set(ref _kartId, value); }
        }


        public string PossibleMissedLap
        {
            get { return _possibleMissedLap; }
            set { Set(ref _possibleMissedLap, value); }
        }

        public bool PossibleDoubleLap
        {
            get { return _possibleDoubleLap; }
            set { Set(ref _possibleDoubleLap, value); }
        }

        public bool EnsureInView
        {
            get { return _ensureInView; }
            set { Set(ref _ensureInView, value); }
        }

        /// <summary>
        /// AuxFlags is a read-only struct, so changing the flags means assigning a whole new
        /// AuxFlags value.
        /// </summary>
        public AuxFlags AuxFlags
        {
            get => _auxFlags;
            set => Set(ref _auxFlags, value);
        }

        public bool LapTimeDisallowed
        {
            get => _lapTimeDisallowed;
            set => Set(ref _lapTimeDisallowed, value);
        }


        public override string ToString()
        {
            // Number "7", lap 3 and sectors ["31.2", "29.8"] give "7 L3 31.2 29.8". SectorTimes
            // must be assigned first, as string.Join throws on a null array.
            return $"{CompetitorNumber} L{LapNumber} {string.Join(" ", SectorTimes)}";
        }
    }

    /// <summary>
    /// Read-only view over an AuxInputFlag value, exposing each flag bit as its own boolean.
    /// </summary>
    public struct AuxFlags
    {
        private readonly AuxInputFlag _flag;

        public AuxFlags(AuxInputFlag flag)
        {
            _flag = flag;
        }

        /// <summary>
        /// IsNone tests for equality, so it is true only when the value is exactly None. The other
        /// properties test single bits with HasFlag, so several can be true together, such as
        /// IsManual and IsStart.
        /// </summary>
        public bool IsNone => _flag == AuxInputFlag.None;

        public bool IsManual => _flag.HasFlag(AuxInputFlag.Manual);
        public bool IsStart => _flag.HasFlag(AuxInputFlag.Start);
        public bool IsStop => _flag.HasFlag(AuxInputFlag.Stop);
        public bool IsGreen => _flag.HasFlag(AuxInputFlag.Green);
        public bool IsYellow => _flag.HasFlag(AuxInputFlag.Yellow);
        public bool IsRed => _flag.HasFlag(AuxInputFlag.Red);
        public bool IsFinish => _flag.HasFlag(AuxInputFlag.Finish);
        public bool IsFalseStart => _flag.HasFlag(AuxInputFlag.FalseStart);
    }
}
