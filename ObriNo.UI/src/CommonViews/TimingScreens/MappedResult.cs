/*
 * Immutable snapshot of one competitor's standing. It pairs race progress (laps, race time, best
 * lap, last lap timestamp, overdue flag) with display details such as number colours and grid
 * data. The constructor only copies each argument into a get-only property; nothing is computed or
 * checked.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public struct MappedResult
    {
        /// <summary>
        /// The parameter order puts starter before numberOfLaps, unlike the assignment and property
        /// order, so positional callers must pass the bool first.
        /// </summary>
        public MappedResult(int raceCompetitorId, string number, string name, bool starter, int numberOfLaps, TimeStamp raceTime, TimeStamp bestLaptime, int bestLapNumber, bool isOverdue, TimeStamp lastLapTimestamp, string numberBgColour, string numberFgColour, int? classGridPosition, string gridAlignment, GridStatus gridStatus)
        {
            RaceCompetitorId = raceCompetitorId;
            Number = number;
            Name = name;
            NumberOfLaps = numberOfLaps;
            Starter = starter;
            RaceTime = raceTime;
            BestLaptime = bestLaptime;
            BestLapNumber = bestLapNumber;
            IsOverdue = isOverdue;
            LastLapTimestamp = lastLapTimestamp;
            NumberBgColour = numberBgColour;
            NumberFgColour = numberFgColour;
            ClassGridPosition = classGridPosition;
            GridAlignment = gridAlignment;
            GridStatus = gridStatus;
        }

        public int RaceCompetitorId { get; }
        public string Number { get; }
        public string Name { get; }
        public int NumberOfLaps { get; }
        public bool Starter { get; }
        public TimeStamp RaceTime { get; }
        public TimeStamp BestLaptime { get; }
        public int BestLapNumber { get; }
        public bool IsOverdue { get; }
        public TimeStamp LastLapTimestamp { get; }
        public string NumberBgColour { get; }
        public string NumberFgColour { get; }
        /// <summary>
        /// Nullable, so a missing class grid position stays null here rather than defaulting to
        /// zero.
        /// </summary>
        public int? ClassGridPosition { get; }
        public string GridAlignment { get; }
        public GridStatus GridStatus { get; }
    }
}
