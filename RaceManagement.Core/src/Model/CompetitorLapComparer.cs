using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Orders the competitor records of one lap: completed records first by the time they
    /// crossed the line, then the incomplete ones by their latest passing.
    /// </summary>
    public class CompetitorLapComparer : IComparer<CompetitorLap>
    {
        public static readonly CompetitorLapComparer Instance = new CompetitorLapComparer();

        public int Compare(CompetitorLap x, CompetitorLap y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return 1;
            if (y == null) return -1;
            if (x.IsComplete != y.IsComplete) return y.IsComplete.CompareTo(x.IsComplete);

            var result = x.IsComplete
                ? x.LatestSfRawTimestamp.CompareTo(y.LatestSfRawTimestamp)
                : x.LatestRawTimestamp.CompareTo(y.LatestRawTimestamp);
            return result != 0 ? result : x.RaceCompetitorId.CompareTo(y.RaceCompetitorId);
        }
    }
}
