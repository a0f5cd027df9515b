using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Arguments for the UPDMERG command, which rewrites the stored settings of one merged result
    /// within an event. Each array property lists IDs, and a null array and an empty array are
    /// separate values on the wire, so a sender should choose deliberately between them. The three
    /// tiebreak pairs are meant to be read in order. MergeTiebreak2Id and MergeTiebreak3Id are
    /// nullable so that a later tiebreak level can be left unset, while the first tiebreak ID is a
    /// plain int and always carries a value, which is 0 when the caller does not set one. Each
    /// tiebreak ID is paired with its own MergeTiebreakApplication value, and that value is only
    /// meaningful when the matching ID is present.
    /// </summary>
    public class UpdateMergeArgs : CommandArgsBase<UpdateMergeArgs.Response>
    {
        /// <summary>
        /// The explicit parameterless constructor runs the base constructor, so a serializer
        /// creating this type from a message still goes through any setup that CommandArgsBase
        /// performs.
        /// </summary>
        public UpdateMergeArgs() : base() { }

        /// <summary>
        /// The integer ID of the UpdateMerge command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDMERG";

        /// <summary>
        /// Merge ID for the Merge being updated 
        /// </summary>
        public int MergeId { get; set; }

        /// <summary>
        /// ID of the event that the merge belongs to
        /// </summary>
        public int EventId { get; set; }

        /// <summary>
        /// Name of the merged result
        /// </summary>
        /// 
        public string MergeName { get; set; }

        /// <summary>
        /// Whether the merge is composed of multiple sessions,
        /// multiple merges, or a mixture.
        /// </summary>
        public int MergeTypeId { get; set; }

        /// <summary>
        /// ID of the qualifying merge that should be used to break ties for the
        /// positions of the top 3 drivers on the Merge board
        /// </summary>
        public int MergeTiebreakId { get; set; }

        /// <summary>
        /// Conditions where the tiebreak applied
        /// </summary>
        public MergeTiebreakApplication TiebreakApplication { get; set; }

        /// <summary>
        /// ID of the qualifying merge that should be used to break ties for the
        /// positions of the top 3 drivers on the Merge board
        /// </summary>
        public int? MergeTiebreak2Id { get; set; }

        /// <summary>
        /// Conditions where the 2nd tiebreak applied
        /// </summary>
        public MergeTiebreakApplication Tiebreak2Application { get; set; }

        /// <summary>
        /// ID of the qualifying merge that should be used to break ties for the
        /// positions of the top 3 drivers on the Merge board
        /// </summary>
        public int? MergeTiebreak3Id { get; set; }

        /// <summary>
        /// Conditions where the 3rd tiebreak applied
        /// </summary>
        public MergeTiebreakApplication Tiebreak3Application { get; set; }

        /// <summary>
        /// Whether the merge board or based on point schemes that are active on the
        /// merges themselves
        /// </summary>
        public MergeOptions MergeOption { get; set; }

        /// <summary>
        /// Whether the merge board or sessions inside a merge.
        /// </summary>
        public MergeGrouping MergeOn { get; set; }

        /// <summary>
        /// List of SessionIds to be shown in the Merge. 
        /// </summary>
        public int[] QualifyingSessionIds { get; set; }

        /// <summary>
        /// List of MergeIds to be shown in the Merge. 
        /// </summary>
        public int[] QualifyingMergeIds { get; set; }

        /// <summary>
        /// The integer Id value of a session that is to be used for the times of qualifying for driver ordering
        /// </summary>
        public int SessionsToCount { get; set; }

        /// <summary>
        /// The set of points schemes to be used for heat results
        /// </summary>
        public int[] HeatPointSchemeIds { get; set; }

        /// <summary>
        /// The point scheme to be used for the starting order of the Championship
        /// </summary>
        public int[] ChampPointSchemeIds { get; set; }

        /// <summary>
        /// The round to assign to the Championship
        /// </summary>
        public short? ChampRound { get; set; }
        //Filter sessionIDs in merge by SessionType
        public string ChampSessionTypeCode { get; set; }

        /// <summary>
        /// The groups that are compatible with the merge.
        /// </summary>
        public int[] GroupFilter { get; set; }

        /// <summary>
        /// Indicates whether the merge will contain qualifying results that can be shown on the
        /// grid.
        /// </summary>
        public bool HasQualifyingGroups { get; set; }

        /// <summary>
        /// Number of groups.
        /// </summary>
        public int NumberOfGroups { get; set; }

        /// <summary>
        /// Whether the result has sub-class breakdowns.
        /// </summary>
        public bool ResultsBySubClass { get; set; }

        /// <summary>
        /// Whether the result has class breakdowns.
        /// </summary>
        public bool ResultsByClass { get; set; }

        /// <summary>
        /// Class or SubClass breakdown option.
        /// </summary>
        public MergeBreakdownOption BreakdownOption { get; set; }

        /// <summary>
        /// Set to true if this Merge should be published as a Leaderboard
        /// </summary>
        public bool PublishAsLeaderboard { get; set; }

        /// <summary>
        /// Set to true if this Merge should have non Starters placed at back
        /// </summary>
        public bool PlaceNonStartersAtBack { get; set; }

        /// <summary>
        /// Best lap subsession option default to none
        /// </summary>
        public GridOption DefaultBestLaptimeOption { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of an UpdateMerge command
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdateMerge command.
            /// </summary>
            public override string CommandId => Command;
        }
    }

    /// <summary>
    /// Holds the same merge settings as UpdateMergeArgs but has no MergeId and no command code, so
    /// it describes a merge's content without naming the merge being changed. It also carries
    /// SplitHeatPointsByClass, SplitChampPointsByClass and MultiEvent, which UpdateMergeArgs does
    /// not have. Because of this, values copied between the two types need those three fields
    /// handled separately, or they will be lost. Any property added to one class should be checked
    /// against the other so the two stay in step.
    /// </summary>
    public class UpdateMergeParams
    {
        /// <summary>
        /// Name of the merged result
        /// </summary>
        /// 
        public string MergeName { get; set; }

        /// <summary>
        /// ID of the event that the merge belongs to
        /// </summary>
        public int EventId { get; set; }

        /// <summary>
        /// Whether the merge is composed of multiple sessions,
        /// multiple merges, or a mixture.
        /// </summary>
        public int MergeTypeId { get; set; }

        /// <summary>
        /// ID of the qualifying merge that should be used to break ties for the
        /// positions of the top 3 drivers on the Merge board
        /// </summary>
        public int MergeTiebreakId { get; set; }

        /// <summary>
        /// Conditions where the tiebreak applied
        /// </summary>
        public MergeTiebreakApplication TiebreakApplication { get; set; }

        /// <summary>
        /// ID of the qualifying merge that should be used to break ties for the
        /// positions of the top 3 drivers on the Merge board
        /// </summary>
        public int? MergeTiebreak2Id { get; set; }

        /// <summary>
        /// Conditions where the 2nd tiebreak applied
        /// </summary>
        public MergeTiebreakApplication Tiebreak2Application { get; set; }

        /// <summary>
        /// ID of the qualifying merge that should be used to break ties for the
        /// positions of the top 3 drivers on the Merge board
        /// </summary>
        public int? MergeTiebreak3Id { get; set; }

        /// <summary>
        /// Conditions where the 3rd tiebreak applied
        /// </summary>
        public MergeTiebreakApplication Tiebreak3Application { get; set; }

        /// <summary>
        /// Whether the merge board or based on point schemes that are active on the
        /// merges themselves
        /// </summary>
        public MergeOptions MergeOption { get; set; }

        /// <summary>
        /// Whether the merge board or sessions inside a merge.
        /// </summary>
        public MergeGrouping MergeOn { get; set; }

        /// <summary>
        /// List of SessionIds to be shown in the Merge. 
        /// </summary>
        public int[] QualifyingSessionIds { get; set; }

        /// <summary>
        /// List of MergeIds to be shown in the Merge. 
        /// </summary>
        public int[] QualifyingMergeIds { get; set; }

        /// <summary>
        /// The integer Id value of a session that is to be used for the times of qualifying for driver ordering
        /// </summary>
        public int SessionsToCount { get; set; }

        /// <summary>
        /// The set of points schemes to be used for heat results
        /// </summary>
        public int[] HeatPointSchemeIds { get; set; }

        /// <summary>
        /// Whether points should be calculated separately for each class
        /// </summary>
        public bool SplitHeatPointsByClass { get; set; }

        /// <summary>
        /// The point scheme to be used for the starting order of the Championship
        /// </summary>
        public int[] ChampPointSchemeIds { get; set; }

        /// <summary>
        /// Whether points should be calculated separately for each class
        /// </summary>
        public bool SplitChampPointsByClass { get; set; }

        /// <summary>
        /// The round to assign to the Championship
        /// </summary>
        public short? ChampRound { get; set; }
        //Filter sessionIDs in merge by SessionType
        public string ChampSessionTypeCode { get; set; }

        /// <summary>
        /// The groups that are compatible with the merge.
        /// </summary>
        public int[] GroupFilter { get; set; }

        /// <summary>
        /// Indicates whether the merge will contain qualifying results that can be shown on the
        /// grid.
        /// </summary>
        public bool HasQualifyingGroups { get; set; }

        /// <summary>
        /// Number of groups.
        /// </summary>
        public int NumberOfGroups { get; set; }

        /// <summary>
        /// Whether the result has sub-class breakdowns.
        /// </summary>
        public bool ResultsBySubClass { get; set; }

        /// <summary>
        /// Whether the result has class breakdowns.
        /// </summary>
       public bool ResultsByClass { get; set; }

        /// <summary>
        /// Class or SubClass breakdown option.
        /// </summary>
        public MergeBreakdownOption BreakdownOption { get; set; }

        /// <summary>
        /// Set to true if this Merge should be published as a Leaderboard
        /// </summary>
        public bool PublishAsLeaderboard { get; set; }

        /// <summary>
        /// Set to true if this Merge should have non Starters placed at back
        /// </summary>
        public bool PlaceNonStartersAtBack { get; set; }

        /// <summary>
        /// Specifies whether the merge spans multiple events.
        /// </summary>
        public bool MultiEvent { get; set; }

        /// <summary>
        /// Best lap subsession option default to none
        /// </summary>
        public GridOption DefaultBestLaptimeOption { get; set; }
    }
}
