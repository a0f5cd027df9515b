/*
 * Holds one competitor's row in a timing display: position, number, name, lap and sector state,
 * flags and a remaining-time text. Every property except Position stores its value through the
 * inherited Set helper. Setting Position instead stores the number and derives FormattedPosition
 * from it. CalculateRemainingTime reads Duration, NumberOfLaps and StartTimeOffset, so those
 * should be set before it is called with the current session time. It then writes both
 * RemainingTime and Info.
 */
using System;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.TimingControl
{
    public class PositionViewModel : NotifyObject
    {
        private string _competitorName;
        private string _competitorNumber;
        private SessionDuration _duration;
        private string _formattedPosition;
        private string _info;
        private bool _isOnCurrentLap;
        private bool _isOverdue;
        private short _numberOfLaps;
        private int _numberOfSectors;
        private int _position;
        private string _remainingTime;
        private ulong _sectorStates;
        private bool _seen;
        private TimeStamp? _startTimeOffset;
        private string _status;
        private bool _takenChequeredFlag;
        private bool _unknownTx;
        private TimeStamp _overdueThreshold;
        private TimeStamp _estimatedLaptime;

        public int Position
        {
            get => _position;
            // The field is written directly, then FormattedPosition is rebuilt from the new number
            // through its own Set call.
            set
            {
                _position = value;
                FormattedPosition = Position.ToPosition();
            }
        }

        public int NumberOfSectors
        {
            get => _numberOfSectors;
            set => Set(ref _numberOfSectors, value);
        }

        public ulong SectorStates
        {
            get => _sectorStates;
            set => Set(ref _sectorStates, value);
        }

        public string FormattedPosition
        {
            get => _formattedPosition;
            set => Set(ref _formattedPosition, value);
        }

        public string CompetitorNumber
        {
            get => _competitorNumber;
            set => Set(ref _competitorNumber, value);
        }

        public string CompetitorName
        {
            get => _competitorName;
            set => Set(ref _competitorName, value);
        }

        public bool IsOnCurrentLap
        {
            get => _isOnCurrentLap;
            set => Set(ref _isOnCurrentLap, value);
        }

        public bool IsOverdue
        {
            get => _isOverdue;
            set => Set(ref _isOverdue, value);
        }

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

        public bool TakenChequeredFlag
        {
            get => _takenChequeredFlag;
            set => Set(ref _takenChequeredFlag, value);
        }

        public bool UnknownTx
        {
            get => _unknownTx;
            set => Set(ref _unknownTx, value);
        }

        public bool Seen
        {
            get => _seen;
            set => Set(ref _seen, value);
        }

        public short NumberOfLaps
        {
            get => _numberOfLaps;
            set => Set(ref _numberOfLaps, value);
        }

        public SessionDuration Duration
        {
            get => _duration;
            set => Set(ref _duration, value);
        }

        public TimeStamp? StartTimeOffset
        {
            get => _startTimeOffset;
            set => Set(ref _startTimeOffset, value);
        }

        public string RemainingTime
        {
            get => _remainingTime;
            set => Set(ref _remainingTime, value);
        }

        public string Status
        {
            get => _status;
            set => Set(ref _status, value);
        }

        public string Info
        {
            get => _info;
            set => Set(ref _info, value);
        }

        public void CalculateRemainingTime(TimeStamp sessionTime)
        {
            // This stays empty when Duration is null, or when a timed session has no
            // StartTimeOffset yet.
            var remainingTime = string.Empty;
            if (Duration != null && Duration.Units == SessionDuration.Unit.Laps)
            {
                // The difference is clamped at zero so a competitor past the lap count never shows
                // a negative value. With Laps 20 and NumberOfLaps 19 the text is "1 Lap"; with 22
                // laps done it is "0 Laps".
                var diff = Math.Max(0, Duration.Laps - NumberOfLaps);
                remainingTime = $"{diff} {(diff == 1 ? "Lap" : "Laps")}";
            }
            else if (Duration != null)
            {
                if (StartTimeOffset.HasValue)
                {
                    // The session ends at its length shifted by the start offset. With a 10 minute
                    // duration, a 2 minute offset and a session time of 5 minutes, 7 minutes
                    // remain.
                    TimeStamp tod = Duration.ToTimeStamp() + StartTimeOffset.Value - sessionTime;
                    // Once the session time passes the end, the difference turns negative and the
                    // text becomes the literal "0" rather than a formatted time.
                    remainingTime = tod.TotalSeconds < 0 ? "0" : tod.ToShortTimeString();
                }
            }

            RemainingTime = remainingTime;
            // After this call, Info always carries the same text as RemainingTime.
            Info = RemainingTime;
        }
    }
}
