/*
 * Integer identifiers for merge types, which are compared against MergeTypeBase.Id. IsLaptimeBased
 * returns true only for the best, second-best and third-best laptime ids.
 */
namespace RaceManagement.Core.Model.MergeTypes
{
    public static class MergeType
    {
        public const int BestLaptime = 1;
        public const int Race = 2;
        public const int PointsLowHigh = 3;
        public const int PointsHighLow = 4;
        public const int FinishingPosition = 5;
        public const int SecondBestLaptime = 6;
        public const int ThirdBestLaptime = 7;
        public const int ChampPointsLowHigh = 8;
        public const int ChampPointsHighLow = 9;

        public static bool IsLaptimeBased(this MergeTypeBase mergeType) => mergeType.Id == BestLaptime || mergeType.Id == SecondBestLaptime || mergeType.Id == ThirdBestLaptime;
    }
}
