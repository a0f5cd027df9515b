/*
 * Orders competitor list rows by class code, then by number, for a sort behaviour that supplies
 * SortDirection. Rows that are null, are not CompetitorListViewModel, or have a blank class code
 * count as equal to each other and sort before all other rows in either direction.
 */
using System;
using System.ComponentModel;
using ObriNo.Core.UI.Behaviours;
using ObriNo.Core.Comparers;

namespace ObriNo.UI.Modules.Events
{
    public class CompetitorClassCustomSorter : ICustomSorter
    {
        private readonly NumberComparer _numberComparer = new NumberComparer();

        public ListSortDirection SortDirection { get; set; }

        public int Compare(object x, object y)
        {
            var l = x as CompetitorListViewModel;
            var r = y as CompetitorListViewModel;

            if((l == null || string.IsNullOrWhiteSpace(l.ClassCode)) && (r == null || string.IsNullOrWhiteSpace(r.ClassCode)))
                return 0;

            if (l == null || string.IsNullOrWhiteSpace(l.ClassCode))
                return -1;
            
            if (r == null || string.IsNullOrWhiteSpace(r.ClassCode))
                return 1;
                
            if (l.ClassCode != r.ClassCode)
            {
                var classCodeCompare = l.ClassCode.CompareTo(r.ClassCode);
                if (SortDirection != ListSortDirection.Ascending)
                    return classCodeCompare * -1;

                return classCodeCompare;
            }

            // When both rows have the same class code, NumberComparer orders them by Number, and
            // this order is not reversed for a descending sort.
            return _numberComparer.Compare(l.Number, r.Number);
        }
    }
}
