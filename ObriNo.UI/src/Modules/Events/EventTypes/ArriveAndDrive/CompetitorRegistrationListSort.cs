/*
 * Orders competitor registrations for a list, earliest next run first, with ties on start time
 * settled by an ordinal, case-sensitive comparison of competitor names.
 */
using System.Collections;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    /// <summary>
    /// Orders registrations by their next run's start time, then by name.
    /// </summary>
    public class CompetitorRegistrationListSort : IComparer
    {
        public int Compare(object x, object y)
        {
            var l = x as CompetitorRegistrationViewModel;
            var r = y as CompetitorRegistrationViewModel;
            if (l == null || r == null)
            {
                // Anything that is not a registration counts as null and sorts before every
                // registration, and two such values compare equal.
                return l == null ? (r == null ? 0 : -1) : 1;
            }

            var result = l.NextRunStartTime.CompareTo(r.NextRunStartTime);
            return result != 0 ? result : string.CompareOrdinal(l.CompetitorName, r.CompetitorName);
        }
    }
}
