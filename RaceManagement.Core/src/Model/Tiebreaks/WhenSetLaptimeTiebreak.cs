/*
 * Breaks ties by who set the selected lap earliest. LapTimeSelector chooses the lap, which is the
 * best lap by default. A zero lap time counts as no time and sorts last. The text shows the lap
 * time or "No time", plus any exclusion code.
 */
using System;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class WhenSetLaptimeTiebreak : GridTiebreakBase
    {
        /// <summary>
        /// Both Compare and FormatQualificationText read the lap through this selector, so
        /// replacing it changes both together.
        /// </summary>
        public virtual Func<CompetitorHeatResult, LapInfo> LapTimeSelector { get; set; } = cr => cr.BestLap;

        public override string FormatQualificationText(bool isTie, CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            var lapTimeResult = LapTimeSelector(result);
            var text = (lapTimeResult.Laptime == TimeStamp.Zero) ? "No time" : lapTimeResult.Laptime.ToString(maxPrecision);
            return $@"{text}{(lapTimeResult.IsExcluded ? " (" + lapTimeResult.ExclusionCode + ")" : string.Empty)}";
        }

        public override int Compare(CompetitorHeatResult cr1, CompetitorHeatResult cr2)
        {
            if (cr1 == cr2)
                return 0;
            if (cr1 == null)
                return 1;
            if (cr2 == null)
                return -1;

            var lapTimeResult1 = LapTimeSelector(cr1);
            var lapTimeResult2 = LapTimeSelector(cr2);

            // cr1 is checked first, so when neither has a time the call returns 1 rather than 0.
            if (lapTimeResult1.Laptime == TimeStamp.Zero)
                return 1;
            if (lapTimeResult2.Laptime == TimeStamp.Zero)
                return -1;

            // Only timestamps are compared, not the lap times themselves, so the lap set first
            // ranks ahead.
            return lapTimeResult1.LapTimestamp.CompareTo(lapTimeResult2.LapTimestamp);
        }
    }
}
