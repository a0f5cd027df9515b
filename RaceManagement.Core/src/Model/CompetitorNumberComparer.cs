using System.Collections.Generic;
using ObriNo.Core.Comparers;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Orders competitors by race number, numerically where the numbers are numeric.
    /// </summary>
    public class CompetitorNumberComparer : IComparer<Competitor>
    {
        private readonly NumberComparer _numberComparer = new NumberComparer();

        public int Compare(Competitor x, Competitor y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return 1;
            if (y == null) return -1;
            return _numberComparer.Compare(x.Number, y.Number);
        }
    }
}
