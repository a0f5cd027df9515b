/*
 * Carries the settings of a new merge. The first tiebreak id is required, while the second and
 * third are nullable, and each tiebreak has its own application setting. The reply's NewMergeId is
 * the key a caller needs for later changes to this merge.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Creates a merge in an event; the settings are those of UpdateMergeArgs. The reply carries
    /// the new merge id.
    /// </summary>
    public class AddMergeArgs : CommandArgsBase<AddMergeArgs.Response>
    {
        public static readonly string Command = "ADDMERG";

        public int EventId { get; set; }

        public string MergeName { get; set; }

        public int MergeTypeId { get; set; }

        public int MergeTiebreakId { get; set; }

        public MergeTiebreakApplication TiebreakApplication { get; set; }

        /// <summary>
        /// Tiebreak2Application is not nullable, so it is sent even when MergeTiebreak2Id is null.
        /// The same holds for the third tiebreak.
        /// </summary>
        public int? MergeTiebreak2Id { get; set; }

        public MergeTiebreakApplication Tiebreak2Application { get; set; }

        public int? MergeTiebreak3Id { get; set; }

        public MergeTiebreakApplication Tiebreak3Application { get; set; }

        public MergeOptions MergeOption { get; set; }

        public MergeGrouping MergeOn { get; set; }

        public int[] QualifyingSessionIds { get; set; }

        public int[] QualifyingMergeIds { get; set; }

        public int SessionsToCount { get; set; }

        public int[] HeatPointSchemeIds { get; set; }

        public int[] ChampPointSchemeIds { get; set; }

        /// <summary>
        /// ChampRound is a nullable short, so a merge may be sent with no championship round at
        /// all.
        /// </summary>
        public short? ChampRound { get; set; }

        public string ChampSessionTypeCode { get; set; }

        public int[] GroupFilter { get; set; }

        /// <summary>
        /// HasQualifyingGroups and NumberOfGroups are plain values, so both are always sent, even
        /// when the merge uses no groups.
        /// </summary>
        public bool HasQualifyingGroups { get; set; }

        public int NumberOfGroups { get; set; }

        public bool ResultsBySubClass { get; set; }

        public bool ResultsByClass { get; set; }

        public MergeBreakdownOption BreakdownOption { get; set; }

        public bool PublishAsLeaderboard { get; set; }

        public bool PlaceNonStartersAtBack { get; set; }

        /// <summary>
        /// A multi-event merge keeps the GroupFilter ids as a raw filter instead of linking groups.
        /// </summary>
        public bool MultiEvent { get; set; }

        public GridOption DefaultBestLaptimeOption { get; set; }

        public class Response : CommandResponseBase
        {
            /// <summary>
            /// Returns the ADDMERG field, so the request and its reply share one command id.
            /// </summary>
            public override string CommandId => Command;
            public int NewMergeId { get; set; }
        }
    }
}
