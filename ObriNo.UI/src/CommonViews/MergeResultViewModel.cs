/*
 * Holds one row of a merged result: competitor and class, overall laps, time and points, plus
 * points with their original and adjusted values. Its plain auto-properties raise no change
 * notifications, so values are meant to be filled before the row is bound.
 */
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews
{
    public class MergeResultViewModel : NotifyObject
    {
        
        public int MergeResultId { get; set; }
        public int EventCompetitorId { get; set; }
        public int Position { get; set; }
        public string CompetitorNumber { get; set; }
        public string CompetitorName { get; set; }
        public string ClassCode { get; set; }
        public string SubClass { get; set; }
        /// <summary>
        /// ClassCode "A" with SubClass "2" gives "A (2)"; a null, empty or whitespace SubClass
        /// gives "A" alone.
        /// </summary>
        public string ClassAndSubClass => string.IsNullOrWhiteSpace(SubClass) ? ClassCode : ClassCode + " (" + SubClass + ")";
        public string OverallResult { get; set; }
        public int? OverallLaps { get; set; }
        public TimeStamp? OverallTime { get; set; }
        public TimeStamp? OverallLaptime { get; set; }
        public double? OverallPoints { get; set; }
        public double OverallPosition { get; set; }
        public double PercentageDiff { get; set; }
        public string TiebreakText { get; set; }
        public double Points { get; set; }
        public double ChampPoints { get; set; }
        public string Group { get; set; }
        public string[] Breakdown { get; set; }
        
        

        /// <summary>
        /// The original and adjusted pairs are nullable; a null adjusted value means no adjustment
        /// was made.
        /// </summary>
        public double? OriginalPoints { get; set; }
        public double? AdjustedPoints { get; set; }
        public double? OriginalChampPoints { get; set; }
        public double? AdjustedChampPoints { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// A row counts as adjusted when either adjusted value is set, even if it equals the
        /// original.
        /// </summary>
        public bool IsAdjusted => AdjustedPoints.HasValue || AdjustedChampPoints.HasValue;

        /// <summary>
        /// A comment of only whitespace counts as no comment.
        /// </summary>
        public bool HasComment => !string.IsNullOrWhiteSpace(Comment);
    }
}
