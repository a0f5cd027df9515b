/*
 * Orders competitor list rows by their Number string through NumberComparer, placing rows with a
 * blank or missing number first.
 */
using System.ComponentModel;
using ObriNo.Core.Comparers;
using ObriNo.Core.UI.Behaviours;

namespace ObriNo.UI.Modules.Events
{
    public class CompetitorNumberCustomSorter
        : ICustomSorter
    {
        /// <summary>
        /// Each sorter keeps one comparer instance and reuses it for every comparison.
        /// </summary>
        private readonly NumberComparer _numberComparer = new NumberComparer();

        public int Compare(object x, object y)
        {
            // An item that is not a CompetitorListViewModel casts to null and sorts as blank.
            var l = x as CompetitorListViewModel;
            var r = y as CompetitorListViewModel;

            if (l is null && r is null)
            {
                return 0;
            }

            // Blank or missing numbers sort before the rest; if both are blank, they compare
            // as equal.
            if (l is null || string.IsNullOrWhiteSpace(l.Number))
            {
                return (r is null || string.IsNullOrWhiteSpace(r.Number)) ? 0 : -1;
            }

            if (r is null || string.IsNullOrWhiteSpace(r.Number))
            {
                return 1;
            }

            var result = _numberComparer.Compare(l.Number, r.Number);
            // Only this comparer result is flipped for a descending sort; the earlier blank checks
            // return before it, so blank numbers stay first in both directions.
            return SortDirection != ListSortDirection.Ascending ? result * -1 : result;
        }

        public ListSortDirection SortDirection { get; set; }
    }
}
