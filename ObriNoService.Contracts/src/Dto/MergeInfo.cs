/*
 * Data carrier for one merge's settings and state. It spans the events in EventIds and takes its
 * input from qualifying sessions and from other merges by id. Competitors are ranked by
 * MergeTypeId, which MergeTypeInfo.IsLaptimeBased tests, and then by up to three tiebreak
 * settings.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Merge of session results with its settings and status.
    /// </summary>
    public class MergeInfo
    {
        public int Id { get; set; }
        /// <summary>
        /// An array of event ids, next to the MultiEvent flag below.
        /// </summary>
        public int[] EventIds { get; set; }
        public bool IsChampEvent { get; set; }
        public string Name { get; set; }
        public MergeOptions MergeOption { get; set; }
        public MergeStatus Status { get; set; }
        public short? ChampRound { get; set; }
        /// <summary>
        /// Paired with ChampRound, which is a nullable short.
        /// </summary>
        public string ChampSessionTypeCode { get; set; }
        public string Comment { get; set; }
        public int MergeTypeId { get; set; }
        public MergeTiebreakSettingInfo MergeTiebreak { get; set; }
        public MergeTiebreakSettingInfo MergeTiebreak2 { get; set; }
        public MergeTiebreakSettingInfo MergeTiebreak3 { get; set; }
        public MergeGrouping MergeOn { get; set; }
        /// <summary>
        /// Merges can take sessions and other merges as input, so the two id lists are held apart.
        /// </summary>
        public int[] QualifyingSessionIds { get; set; }
        public int[] QualifyingMergeIds { get; set; }
        /// <summary>
        /// Two lists of point scheme ids, each with its own split-by-class flag below.
        /// </summary>
        public int[] ChampPointSchemeIds { get; set; }
        public int[] HeatPointSchemeIds { get; set; }
        public bool ResultAmended { get; set; }
        /// <summary>
        /// Int count beside the qualifying ids.
        /// </summary>
        public int SessionsToCount { get; set; }
        /// <summary>
        /// Both times are nullable.
        /// </summary>
        public DateTime? LastPrinted { get; set; }
        public DateTime? ResultConfirmationTime { get; set; }
        public bool SplitHeatPointsByClass { get; set; }
        public bool SplitChampPointsByClass { get; set; }
        public bool HasQualifyingGroups { get; set; }
        public int NumberOfGroups { get; set; }
        public bool ResultsBySubClass { get; set; }
        public bool ResultsByClass { get; set; }
        /// <summary>
        /// Spelled as it stands; the name is part of the JSON.
        /// </summary>
        public CompetitorGroupFilterInfo[] GroupFiler { get; set; }
        /// <summary>
        /// Merge uses BestLaptimeOption, and DefaultBestLaptimeOption keeps a second GridOption
        /// value.
        /// </summary>
        public GridOption BestLaptimeOption { get; set; }
        public bool IsTeamEvent { get; set; }
        public MergeBreakdownOption BreakdownOption { get; set; }
        public bool PublishAsLeaderboard { get; set; }
        public bool PlaceNonStartersAtBack { get; set; }
        public bool MultiEvent { get; set; }
        public GridOption DefaultBestLaptimeOption { get; set; }
    }
}
