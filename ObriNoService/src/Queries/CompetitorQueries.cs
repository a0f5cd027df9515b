/*
 * Decides whether a competitor can be deleted. It first loads the ids of every race entry linked
 * to the competitor. It then returns false if any confirmed result or any passing refers to one of
 * those entries.
 */
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using System.Linq;

namespace ObriNoService.Queries
{
    public static class CompetitorQueries
    {
        public static bool CanDelete(this INhSession nhSession, int competitorId)
        {
            var raceCompetitors =
                nhSession.Query<RaceCompetitor>()
                    .Where(rc => rc.EventCompetitor.Competitor.Id == competitorId)
                    .Select(rc => rc.Id).ToList();
            if (nhSession.Query<ConfirmedResult>().Any(r => raceCompetitors.Contains(r.RaceCompetitor.Id)))
            {
                return false;
            }
            return !nhSession.Query<Passing>().Any(p => raceCompetitors.Contains(p.RaceCompetitor.Id));
        }
    }
}
