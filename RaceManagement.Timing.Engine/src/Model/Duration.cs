/*
 * Immutable value describing a session's progress, either lap-based or time-based, together with
 * its display text and end-of-session flags. The Laps and Time factories fill the matching raw
 * field, leave the other one null and set IsTimed to match.
 */
using System;
using System.Diagnostics;
using ObriNo.Core.Model;

namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// The debugger shows the formatted text instead of the field list.
    /// </summary>
    [DebuggerDisplay("{FormattedValue}")]
    public struct Duration
    {
        private readonly string _formattedValue;

        public Duration(string formattedValue, int? lapsValue, int? rawLaps, TimeSpan? rawTime, bool isLastLap, bool hasFinished, Count durationDirection, SessionDuration duration, bool isTimed, int? completedLaps, TimeSpan? completedTime, bool showRaceTime, bool manualEndMode)
        {
            _formattedValue = formattedValue;
            RawLaps = rawLaps;
            RawTime = rawTime;

            IsLastLap = isLastLap;
            HasFinished = hasFinished;
            DurationDirection = durationDirection;
            // Only the edit text of the session duration is kept, read once at construction.
            FormattedSessionDuration = duration.EditValue;
            IsTimed = isTimed;
            LapsValue = lapsValue;
            CompletedLaps = completedLaps;
            CompletedTime = completedTime;
            ShowRaceTime = showRaceTime;
            ManualEndMode = manualEndMode;
        }

        /// <summary>
        /// A default(Duration) or a null text gives an empty string, never null.
        /// </summary>
        public string FormattedValue => _formattedValue ?? string.Empty;

        public int? RawLaps { get; }
        public TimeSpan? RawTime { get; }
        public int? LapsValue { get; }

        public bool IsLastLap { get; }
        public bool HasFinished { get; }

        public Count DurationDirection { get; }
        public string FormattedSessionDuration { get; }
        public bool IsTimed { get; }
        public int? CompletedLaps { get; }
        public TimeSpan? CompletedTime { get; }
        public bool ShowRaceTime { get; }
        public bool ManualEndMode { get; }


        /// <summary>
        /// Lap-based form: RawTime is null and IsTimed is false, while the completed time is still
        /// recorded.
        /// </summary>
        public static Duration Laps(string formattedValue, int lapsValue, int rawLaps,  bool isLastLap, bool hasFinished, Count durationDirection, SessionDuration duration, int completedLaps, TimeSpan completedTime, bool showRaceTime, bool manualEndMode)
        {
            return new Duration(formattedValue, lapsValue, rawLaps, null, isLastLap, hasFinished, durationDirection, duration, false, completedLaps, completedTime, showRaceTime, manualEndMode);
        }

        /// <summary>
        /// Time-based form: LapsValue, RawLaps and CompletedLaps are null and IsTimed is true.
        /// </summary>
        public static Duration Time(string formattedValue, TimeSpan rawTime, bool isLastLap, bool hasFinished, Count durationDirection, SessionDuration duration, TimeSpan completedTime, bool showRaceTime, bool manualEndMode)
        {
            return new Duration(formattedValue, null, null, rawTime, isLastLap, hasFinished, durationDirection, duration, true, null, completedTime , showRaceTime, manualEndMode);
        }
    }
}
