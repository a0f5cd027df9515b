/*
 * Data carrier for one competitor's line in a merge result. It holds the overall and class
 * position, the overall laps, race time, result text, lap time and points, tiebreak details, heat
 * and champ points, the group, and a breakdown as strings.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// One competitor's line in a merge result.
    /// </summary>
    public class MergeResultInfo
    {
        public int MergeResultId { get; set; }
        public int Position { get; set; }
        public int ClassPosition { get; set; }
        public int EventCompetitorId { get; set; }
        public string CompetitorClass { get; set; }
        public string CompetitorSubClass { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Overall laps, race time, lap time and points are nullable.
        /// </summary>
        public short? OverallLaps { get; set; }
        public TimeStamp? OverallRaceTime { get; set; }
        public string OverallResult { get; set; }
        public TimeStamp? OverallLaptime { get; set; }
        public double? OverallPoints { get; set; }
        /// <summary>
        /// A double, unlike the int Position above.
        /// </summary>
        public double OverallPosition { get; set; }
        /// <summary>
        /// Int tiebreak value with the text beside it.
        /// </summary>
        public int Tiebreak { get; set; }
        public string TiebreakText { get; set; }
        public double HeatPoints { get; set; }
        public double ChampPoints { get; set; }
        public string Group { get; set; }
        public string GroupPositionCode { get; set; }
        public string[] Breakdown { get; set; }
        /// <summary>
        /// Lap time as a percentage of the best, for lap time based merges; 0 otherwise.
        /// </summary>
        public double PercentageDiff { get; set; }
        /// <summary>
        /// Points and champ points each have an original and an adjusted value, all nullable.
        /// </summary>
        public double? OriginalPoints { get; set; }
        public double? AdjustedPoints { get; set; }
        public double? OriginalChampPoints { get; set; }
        public double? AdjustedChampPoints { get; set; }
        public string Comment { get; set; }
    }
}
