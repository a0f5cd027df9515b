/*
 * Template for a result merge: grouping, type, up to three tiebreaks, merge option, group names,
 * points schemes, split and breakdown choices, and leaderboard and non-starter handling.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Template
{
    public class MergeTemplateInfo
    {
        /// <summary>
        /// GroupNames and ChampPointsSchemeIds start as empty arrays, so a new template can be
        /// enumerated without null checks. The three tiebreak references still start null.
        /// </summary>
        public MergeTemplateInfo()
        {
            GroupNames = new string[0];
            ChampPointsSchemeIds = new int[0];
        }

        public string Name { get; set; }
        public MergeGrouping MergeOn { get; set; }
        public int MergeTypeId { get; set; }
        public MergeTiebreakTemplateInfo MergeTiebreak { get; set; }
        public MergeTiebreakTemplateInfo MergeTiebreak2 { get; set; }
        public MergeTiebreakTemplateInfo MergeTiebreak3 { get; set; }
        public MergeOptions MergeOption { get; set; }
        public string[] GroupNames { get; set; }
        /// <summary>
        /// PointsSchemeId and NumberOfGroups are nullable, so unset differs from zero.
        /// </summary>
        public int? PointsSchemeId { get; set; }
        public int? NumberOfGroups { get; set; }
        public int[] ChampPointsSchemeIds { get; set; }
        public string ChampSessionTypeCode { get; set; }
        public int ScoresToCount { get; set; }
        public bool SplitBySubClass { get; set; }
        public bool SplitByClass { get; set; }
        public MergeBreakdownOption BreakdownOption { get; set; }
        public bool PublishAsLeaderboard { get; set; }
        public bool PlaceNonStartersAtBack { get; set; }
        /// <summary>
        /// Nullable, so a merge can carry no default best-laptime option.
        /// </summary>
        public GridOption? DefaultBestLaptimeOption { get; set; }
    }
}
