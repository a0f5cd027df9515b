/*
 * Data carrier for the result merge in HeatSettings. It has the same fields as MergeInfo: a merge
 * type id, which MergeTypeInfo.IsLaptimeBased can test, up to three tiebreaks and the points to
 * award.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Result merge created over the heats of an imported event.
    /// </summary>
    public class MergeSettingsInfo
    {
        public int MergeTypeId { get; set; }
        public MergeTiebreakSettingInfo MergeTiebreak { get; set; }
        public MergeTiebreakSettingInfo MergeTiebreak2 { get; set; }
        public MergeTiebreakSettingInfo MergeTiebreak3 { get; set; }
        public MergeOptions MergeOption { get; set; }
        public MergeGrouping MergeOn { get; set; }
        public int SessionsToCount { get; set; }
        public int[] ChampPoints { get; set; }
        public bool SplitByClass { get; set; }
    }
}
