/*
 * Data carrier of the defaults for events run as heats and finals, read from ImportDefaultInfo.
 * Point arrays come in groups, each followed by a Split...ByClass flag, and the C, B and A finals
 * each have their own points, duration, threshold and qualifier or promotion count. The five
 * durations are strings, like the five in DurationSettingsInfo that ClassOverrides holds per class
 * code. MergeSettings is a MergeSettingsInfo next to the CreateResultMerge flag.
 */
using System.Collections.Generic;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Defaults for events run as heats and finals: point schemes, durations, thresholds and the
    /// result merge. Durations are session duration edit values.
    /// </summary>
    public class HeatSettings
    {
        public bool AutoPrintResults { get; set; }
        /// <summary>
        /// Split flag for these points is SplitHeatGridPointsByClass below.
        /// </summary>
        public int[] HeatGridPoints { get; set; }
        public bool SplitHeatGridPointsByClass { get; set; }
        public int FinalsGridType { get; set; }
        public int FinalsGridTiebreak { get; set; }
        /// <summary>
        /// Split flag for these points is SplitHeatChampPointsByClass below.
        /// </summary>
        public int[] HeatChampPoints { get; set; }
        public bool SplitHeatChampPointsByClass { get; set; }
        /// <summary>
        /// The C, B and A final arrays share one split flag, SplitFinalChampPointsByClass.
        /// </summary>
        public int[] CFinalChampPoints { get; set; }
        public int[] BFinalChampPoints { get; set; }
        public int[] AFinalChampPoints { get; set; }
        public bool SplitFinalChampPointsByClass { get; set; }
        public string PracticeDuration { get; set; }
        public string HeatDuration { get; set; }
        public string CFinalDuration { get; set; }
        public string BFinalDuration { get; set; }
        public string FinalDuration { get; set; }
        /// <summary>
        /// Durations per class code.
        /// </summary>
        public Dictionary<string, DurationSettingsInfo> ClassOverrides { get; set; }
        public int GroupPracticeThreshold { get; set; }
        public string MultiGroupDefault { get; set; }
        /// <summary>
        /// Each final has its own threshold here, and its own count in the auto-qualifier and
        /// promotion fields below.
        /// </summary>
        public int CFinalThreshold { get; set; }
        public int BFinalThreshold { get; set; }
        public int BFinalAutoQualifiers { get; set; }
        public int AFinalAutoQualifiers { get; set; }
        public int NumberToPromoteFromC { get; set; }
        public int NumberToPromoteFromB { get; set; }
        public bool CreateResultMerge { get; set; }
        public int HeatsPerDriver { get; set; }
        /// <summary>
        /// Same merge fields as MergeInfo: type id, up to three tiebreaks, option, grouping,
        /// sessions to count and champ points.
        /// </summary>
        public MergeSettingsInfo MergeSettings { get; set; }
    }
}
