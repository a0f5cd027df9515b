/*
 * Gathers one event for results work: the event itself, its sessions with their passings, the
 * completed merges that include it, and each session's valid laps keyed by session id. Passings
 * are loaded for every session before the dictionary is built, because GetAllLaps reads the laps
 * from those passings.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Queries
{
    public static class GetEventWithSessionsAndLapsQuery
    {
        public static (Event Event, IList<Merge> Merges, Dictionary<int, List<CompetitorLap>> Laps) GetEventWithSessionsAndLaps(this IReadOnlySession nhSession,
            int eventId)
        {
            var contextEvent = nhSession.Get<Event>(eventId);
            // Alias target for JoinAlias. It is only referenced inside the expression trees, so
            // its null value is never read.
            Event mergeEvent=null;
            var sessions = contextEvent.Sessions.ToList();
            // The laps come from each session's passings, which are read by their own queries.
            sessions.ForEach(s => nhSession.LoadSessionPassings(s.Id, s));

            // Only merges already in Complete status that include this event; drafts are left
            // out.
            var merges = nhSession.QueryOver<Merge>().JoinAlias(m => m.Events, () => mergeEvent).Where(() => mergeEvent.Id == contextEvent.Id)
                .And(s => s.Status == MergeStatus.Complete)
                .List();

            // Keeps laps with LapNumber >= 0 and Valid status. They are ordered by
            // LatestSfTimestamp and, on ties, by competitor number, or by the transponder as a
            // string for laps with no RaceCompetitor, so "10" sorts before "9". ToDictionary
            // throws if two sessions share an Id.
            Dictionary<int, List<CompetitorLap>> sessionLaps = sessions.OrderBy(s => s.Number).Select(s => new
                {s, laps = s.GetAllLaps().Where(lap => lap.LapNumber >= 0 && lap.Status == LapStatus.Valid)
                    .OrderBy(l => l.LatestSfTimestamp).ThenBy(p => p.RaceCompetitor != null
                            ? p.RaceCompetitor.CompetitorNumber
                            : p.DisplayTransponder.ToString())
                    .ToList()
                }).ToDictionary(x => x.s.Id, x => x.laps);

            return (contextEvent,merges,sessionLaps);
        }
    }
}
