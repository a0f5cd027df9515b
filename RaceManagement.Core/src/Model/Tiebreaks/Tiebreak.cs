/*
 * Numeric codes that name the tiebreak rules. These are mutable static fields, not constants, so
 * an assignment changes the value seen everywhere.
 */
namespace RaceManagement.Core.Model.Tiebreaks
{
    public static class Tiebreak
    {
        public static int WinsThenBestLaptime = 1;
        public static int FirstHeatFinishingPosition = 2;
        public static int TimeSetFirst = 3;
        public static int BestLaptime = 4;
        public static int BestResultThenBestLapinLastRace = 5;
        public static int SecondBestLaptime = 6;
        public static int BestRaceTime = 7;
        public static int BestQualifyingTime = 8;
        public static int ThirdBestLaptime = 9;
    }
}
