/*
 * Sorts kart rows by Allocated in descending order, then by Number with NumberComparer when
 * Allocated is equal. Objects that are not KartViewModel fail the cast.
 */
using System.Collections;
using ObriNo.Core.Comparers;
using ObriNo.UI.Modules.Timing;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class KartListSort : IComparer
    {
        private static readonly NumberComparer NumberComparer = new NumberComparer();

        public int Compare(object x, object y)
        {
            var kartA = (KartViewModel)x;
            var kartB = (KartViewModel)y;

            if (kartA.Allocated == kartB.Allocated)
            {
                return NumberComparer.Compare(kartA.Number, kartB.Number);
            }

            // Comparing B with A reverses the order, so a higher Allocated value sorts first.
            return kartB.Allocated.CompareTo(kartA.Allocated);
        }
    }
}
