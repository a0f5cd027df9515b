/*
 * Describes a grid type's rules: feeding qualifying sessions or merges, an optional position
 * range, repechage and promotion, tiebreak, reverse-grid inclusions and every-nth selection.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class SessionGridTypeInfo
    {
        public int GridTypeId { get; set; }
        public string GridTypeName { get; set; }
        public bool AllowQualifyingMerges { get; set; }
        public int[] QualifyingSessionIds { get; set; }
        public int[] QualifyingMergeIds { get; set; }
        public bool AllQualify { get; set; }
        /// <summary>
        /// These are nullable, so an unset bound or count can be told apart from zero.
        /// </summary>
        public short? FromPosition { get; set; }
        public short? ToPosition { get; set; }
        public int? RepechargeSessionId { get; set; }
        public short? NumberToPromote { get; set; }
        public int GridTiebreakId { get; set; }
        public int ReverseTop { get; set; }
        public bool IncludeDnfInReverseGrids { get; set; }
        public bool IncludeDnsInReverseGrids { get; set; }
        public bool IncludeDsqInReverseGrids { get; set; }
        public int SelectEveryNthDriver { get; set; }
        public int SelectOffset { get; set; }
        public GridOption GridOption { get; set; }
    }
}
