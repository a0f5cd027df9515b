using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class RandomHeatGridMergeSettings
    {
        /// <summary>
        /// Best Heats or Where Drivers Come
        /// </summary>
        public int MergeTypeId { get; set; }

        /// <summary>
        /// The merge mode the group should be using.
        /// </summary>
        public MergeOptions MergeOption { get; set; }

        /// <summary>
        /// The main tiebreaker for merging championship data.
        /// </summary>
        public int MergeTiebreak1Id { get; set; }
        /// <summary>
        /// Each tiebreak id has its own application setting; the three pairs are applied in order
        /// 1, 2, 3.
        /// </summary>
        public MergeTiebreakApplication MergeApplication1 { get; set; }
        public int MergeTiebreak2Id { get; set; }
        public MergeTiebreakApplication MergeApplication2 { get; set; }
        /// <summary>
        /// Third, last-resort tiebreaker, used only when the first two leave competitors level.
        /// </summary>
        public int MergeTiebreak3Id { get; set; }

        public MergeTiebreakApplication MergeApplication3 { get; set; }
        /// <summary>
        /// The number of scores that should be used for merging races together.
        /// </summary>
        public int ScoresToCount { get; set; }

        /// <summary>
        /// Whether the championship merging should be on an overall or per class basis.
        /// </summary>
        public bool SplitByClass { get; set; }
    }
}
