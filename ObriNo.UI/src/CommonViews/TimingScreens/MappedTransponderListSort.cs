/*
 * Sorts mapped-transponder rows by Unassigned in ascending order first, then by Allocated in
 * descending order, then by Number with NumberComparer. Objects that are not
 * MappedTransponderViewModel fail the cast.
 */
using ObriNo.Core.Comparers;
using System.Collections;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class MappedTransponderListSort : IComparer
    {
        private static readonly NumberComparer NumberComparer = new NumberComparer();

        public int Compare(object x, object y)
        {
            var transA = (MappedTransponderViewModel)x;
            var transB = (MappedTransponderViewModel)y;

            if (transA.Unassigned != transB.Unassigned)
            {
                // Unlike Allocated below, this comparison is ascending, so it outranks every other
                // key.
                return transA.Unassigned.CompareTo(transB.Unassigned);
            }
            if (transA.Allocated == transB.Allocated)
            {
                return NumberComparer.Compare(transA.Number, transB.Number);
            }

            return transB.Allocated.CompareTo(transA.Allocated);
        }
    }
}
