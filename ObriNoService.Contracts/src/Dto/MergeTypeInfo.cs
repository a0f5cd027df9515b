namespace ObriNoService.Contracts.Dto
{
    public class MergeTypeInfo
    {
        public int MergeTypeId { get; set; }
        public string MergeTypeName { get; set; }

        /// <summary>
        /// True for the best, second best and third best laptime merge types (ids 1, 6 and 7).
        /// </summary>
        public static bool IsLaptimeBased(int mergeTypeId)
        {
            return mergeTypeId == 1 || mergeTypeId == 6 || mergeTypeId == 7;
        }
    }
}
