/*
 * Extension methods keyed by championship id, for scores and penalties, each with one overload for
 * an NHibernate stateless session and one for an ordinary session, plus a helper that formats a
 * subclass label with a novice marker.
 */
using System.Collections.Generic;
using NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Queries
{
    public static class ChampTableExtensions
    {
        public static IEnumerable<ChampionshipScore> LoadChampScores(this IStatelessSession statelessSession,
            int championshipId)
        {
            return null;
        }

        /// <summary>
        /// A novice with a blank subclass gives "N", and a novice with "B" gives "N-B". A
        /// non-novice gets subClass back unchanged, even when it is null or blank.
        /// </summary>
        static string FormatSubClass(string subClass, bool isNovice)
        {
            if (isNovice && string.IsNullOrWhiteSpace(subClass))
                return "N";

            if (!isNovice)
                return subClass;

            return $"N-{subClass}";
        }

        public static IEnumerable<ChampionshipScore> LoadChampScores(this ISession session,
            int championshipId)
        {
            return null;
        }

        public static IEnumerable<ChampionshipPenalty> LoadChampPenalties(this IStatelessSession statelessSession,
            int championshipId)
        {
            return null;
        }

        public static IEnumerable<ChampionshipPenalty> LoadChampPenalties(this ISession session,
            int championshipId)
        {
            return null;
        }
    }
}
