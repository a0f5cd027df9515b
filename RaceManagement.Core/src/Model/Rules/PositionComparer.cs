using System.Collections.Generic;

namespace RaceManagement.Core.Model.Rules
{
    /// <summary>
    /// Compares countback arrays of positions sorted best first: the first differing position
    /// decides, and where one array runs out the one with more results ranks ahead. Equal arrays
    /// are equal for grouping too.
    /// </summary>
    public class PositionComparer : IComparer<int[]>, IEqualityComparer<int[]>
    {
        public int Compare(int[] x, int[] y)
        {
            x ??= new int[0];
            y ??= new int[0];
            for (var i = 0; i < x.Length && i < y.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }

            return y.Length.CompareTo(x.Length);
        }

        public bool Equals(int[] x, int[] y)
        {
            return Compare(x, y) == 0;
        }

        public int GetHashCode(int[] obj)
        {
            var hash = 17;
            foreach (var p in obj ?? new int[0])
            {
                hash = hash * 31 + p;
            }

            return hash;
        }
    }
}
