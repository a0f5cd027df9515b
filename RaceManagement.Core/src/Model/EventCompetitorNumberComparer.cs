/*
 * Orders event competitors by their competitor numbers, passing each pair's Competitor values to a
 * CompetitorNumberComparer held by the instance.
 */
using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
    public class EventCompetitorNumberComparer : IComparer<EventCompetitor>
    {
        public int Compare(EventCompetitor x, EventCompetitor y)
        {
            return _comparer.Compare(x.Competitor, y.Competitor);
        }

        private CompetitorNumberComparer _comparer = new CompetitorNumberComparer();
    }
}
