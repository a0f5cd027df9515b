/*
 * Orders competitor list rows by name, placing rows with a blank or missing name first.
 */
using System;
using System.ComponentModel;
using ObriNo.Core.UI.Behaviours;

namespace ObriNo.UI.Modules.Events
{
    public class CompetitorNameCustomSorter
        : ICustomSorter
    {
        public int Compare(object x, object y)
        {
            // An item of any other type casts to null and is treated as blank.
            var l = x as CompetitorListViewModel;
            var r = y as CompetitorListViewModel;

            if (l is null && r is null)
            {
                return 0;
            }

            // Blank entries sort before named ones; if both are blank, they compare equal.
            if (l is null || string.IsNullOrWhiteSpace(l.Name))
            {
                return (r is null || string.IsNullOrWhiteSpace(r.Name)) ? 0 : -1;
            }

            if (r is null || string.IsNullOrWhiteSpace(r.Name))
            {
                return 1;
            }

            var result = String.CompareOrdinal(l.Name, r.Name);
            // Only this result is negated for a descending sort, so blank rows stay first in both
            // directions. Ordinal comparison places "Zed" before "adam", because uppercase code
            // points are lower.
            return SortDirection != ListSortDirection.Ascending ? result * -1 : result;
        }

        public ListSortDirection SortDirection { get; set; }
    }
}
