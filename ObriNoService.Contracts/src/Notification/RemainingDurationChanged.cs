/*
 * Notification payload with a constant Key describing session progress. It holds duration text,
 * timed, last-lap and finished flags, raw and completed laps and seconds, a direction, and display
 * and manual-end flags.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class RemainingDurationChanged
    {
        public const string Key = "N_REMDUR";

        public string Duration { get; set; }
        public string SessionDuration { get; set; }
        public bool IsTimed { get; set; }
        /// <summary>
        /// Each nullable lap or seconds value may be null on its own, so readers must check before
        /// use.
        /// </summary>
        public int? LapsValue { get; set; }
        public bool IsLastLap { get; set; }
        public bool HasFinished { get; set; }
        public int? RawLaps { get; set; }
        public int? RawTimeInSeconds { get; set; }
        public int? CompletedLaps { get; set; }
        public int? CompletedTimeInSeconds { get; set; }
        public DurationDirectionInfo Direction { get; set; }
        public bool ShowRaceTime { get; set; }
        public bool ManualEndMode { get; set; }
    }
}
