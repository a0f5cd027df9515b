/*
 * Builds the competitor list for one event: inside a transaction on the injected session it loads
 * the event, picks competitors from one championship, from every championship of the event, or
 * from the event's own entries, and then decorates each entry. Execute runs the steps in a set
 * order: FindCompetitors, then GetChampionshipPositions, then the session marking, which reads
 * ChampionshipPosition when it builds Info, then SetCanDeleteFlag, which runs three existence
 * lookups in turn. All database reads happen before the commit. The response is then built from
 * the in-memory arrays, filtered by group and sorted by number and then name, and Dispose releases
 * the session.
 */
using System;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using ObriNo.Core.Comparers;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using NHibernate;
using NHibernate.Criterion;

namespace ObriNoService.Command
{
    /// <summary>
    /// Answers GetEventCompetitorsArgs with the event's groups, subclasses and competitors, plus
    /// the IsTeamEvent flag.
    /// </summary>
    public class GetEventCompetitorsImpl : CommandImplBase<GetEventCompetitorsArgs, GetEventCompetitorsArgs.Response>
    {
        /// <summary>
        /// Owned by this command: Dispose disposes it, so one instance must not share it with code
        /// that outlives the command.
        /// </summary>
        private readonly IReadOnlySession _nhSession;
        private readonly ILogger _logger;

        public GetEventCompetitorsImpl(IReadOnlySession nhSession, ILogger logger)
        {
            _nhSession = nhSession;
            _logger = logger;
        }

        public override GetEventCompetitorsArgs.Response Execute(GetEventCompetitorsArgs args)
        {
            Event evt;
            SubClassInfo[] subClasses = Array.Empty<SubClassInfo>();
            CompetitorGroup[] groups = Array.Empty<CompetitorGroup>();
            // Lets every competitor through unless a session is chosen and the group filter below
            // replaces it.
            Func<EventCompetitorInfo, bool> competitorFilter = c => true;
            var kartClasses = new System.Collections.Generic.List<int>();
            EventCompetitorInfo[] competitors;

            using (var transaction = _nhSession.BeginTransaction())
            {
                // An unknown event id throws before any other query; the using block then disposes
                // the transaction without committing.
                evt = _nhSession.Get<Event>(args.EventId);
                if (evt == null) throw new ArgumentException($"Event {args.EventId} not found");

                // Get competitors for selection
                (competitors, groups, subClasses) = FindCompetitors(
                    args.ChampionshipId,
                    args.ShowAllCompetitors ?? false,
                    evt);

                // Must run before the session marking, because Info includes the championship
                // position set here.
                GetChampionshipPositions(competitors);

                // Mark competitors in current race
                if (args.SessionId is > 0)
                {
                    // The pattern `is > 0` is false for null as well as for zero or negative ids.
                    // A session id that does not belong to this event leaves RacePos, IsInRace and
                    // Info at the values from FindCompetitors.
                    var ses = evt.Sessions.FirstOrDefault(s => s.Id == args.SessionId.Value);
                    if (ses is not null)
                    {
                        // Maps event competitor id to grid position and race competitor id and is
                        // used only when there are no results. ToDictionary throws if two active
                        // race competitors share an event competitor id.
                        var raceCompetitors = ses.ActiveRaceCompetitors
                            .Where(rc => rc.EventCompetitor is not null)
                            .ToDictionary(
                                rc => rc.EventCompetitorId,
                                rc => (rc.GridPosition, rc.Id));

                        // First try confirmed results
                        var sessionResult = ses.GetSessionResult();
                        System.Collections.Generic.Dictionary<int, (string Pos, int RCId, bool Removed)> competitorResults;

                        // Confirmed results take precedence as soon as there is at least one.
                        // Otherwise the computed session result is used, and when that is null the
                        // dictionary is empty, so every competitor falls back to the grid.
                        if (ses.ConfirmedResults is {Count: > 0})
                        {
                            competitorResults = ses.ConfirmedResults
                                .Where(x => x is not null && x.EventCompetitorId > 0)
                                .ToDictionary(
                                    x => x.EventCompetitorId,
                                    x => (x.FormattedPosition, x.RaceCompetitor.Id, x.RaceCompetitor.Removed));
                        }
                        else
                        {
                            competitorResults = sessionResult?.Result
                                .ToDictionary(
                                    x => x.EventCompetitorId,
                                    x => (x.Position.ToPosition(), x.RaceCompetitorId, x.Competitor?.Removed ?? false)) ?? new();
                        }

                        foreach (var c in competitors)
                        {
                            // Uses three tiers: result, then grid entry, then not in the race. A
                            // removed result still supplies RacePos and the race competitor id but
                            // clears IsInRace.
                            if (competitorResults.TryGetValue(c.EventCompetitorId, out var r))
                            {
                                c.IsInRace = !r.Removed;
                                c.RacePos = r.Pos;
                                c.RaceCompetitorId = r.RCId;
                            }
                            else if (raceCompetitors.TryGetValue(c.EventCompetitorId, out var rc))
                            {
                                c.IsInRace = true;
                                // GridPosition is zero-based here: a stored 0 is formatted from 1.
                                c.RacePos = (rc.GridPosition + 1).ToPosition();
                                c.RaceCompetitorId = rc.Id;
                            }
                            else
                            {
                                c.IsInRace = false;
                                c.RacePos = "";
                                c.RaceCompetitorId = 0;
                            }

                            // Counts the active race competitor rows for this competitor across
                            // every session of the event with the same session type, not only the
                            // selected one.
                            int count = evt.Sessions
                                .Where(s => s.SessionType == ses.SessionType)
                                .SelectMany(s => s.ActiveRaceCompetitors
                                    .Where(rc => rc.EventCompetitorId == c.EventCompetitorId))
                                .Count();

                            // For a session type named Heat, a count of 1 and no championship
                            // position, this gives "1 Heat", because Trim drops the trailing
                            // space. A count of 3 gives "3 Heats", and a position of 2 appends
                            // "cp: " and the formatted 2.
                            c.Info = $"{count} {ses.SessionType.Name}{(count == 1 ? "" : "s")} {(c.ChampionshipPosition is null ? "" : "cp: " + c.ChampionshipPosition.Value.ToPosition())}".Trim();
                        }

                        // Filter by session groups if there are multiple class groups in the event
                        if (evt.Groups.Count() > 1 && args.ShowAllCompetitors.HasValue && !args.ShowAllCompetitors.Value)
                        {
                            // Set only when the event has more than one group and
                            // ShowAllCompetitors is explicitly false; null keeps everyone. It
                            // keeps only competitors whose GroupId matches one of the selected
                            // session's groups.
                            competitorFilter = c => ses.Groups.Any(g => g.Id == c.GroupId);
                        }
                    }
                }

                // Determine which competitors can be deleted
                SetCanDeleteFlag(competitors);

                // Read before the commit; a group is flagged when its race class id appears in
                // this list.
                kartClasses = _nhSession.GetKartClasses();
                transaction.Commit();
            }

            // Sorts by Number with NumberComparer, then by Name to break ties.
            var privenexNumericComparer = new NumberComparer();
            return Success(new GetEventCompetitorsArgs.Response
            {
                Groups = groups
                    .Select(g => g.ToCompetitorGroupInfo(evt, kartClasses.Contains(g.RaceClass.Id)))
                    .ToArray(),
                SubClasses = subClasses,

                Competitors = competitors
                    .Where(competitorFilter)
                    .OrderBy(x => x.Number, privenexNumericComparer)
                    .ThenBy(x => x.Name)
                    .ToArray(),

                IsTeamEvent = evt.IsTeamEvent
            });
        }

        /// <summary>
        /// Sets ChampionshipPosition to each competitor's best position among score records that
        /// are eligible up to their championship's latest round. An empty input or no recorded
        /// rounds returns without assigning anything. Any exception is logged as a warning and
        /// swallowed, so positions stay unset and the request still succeeds.
        /// </summary>
        private void GetChampionshipPositions(EventCompetitorInfo[] competitors)
        {
            if (competitors.Length < 1) return;

            try
            {
                // Sets remove duplicates, so each id goes into the IN lists of the queries below
                // only once.
                var competitorIds = new System.Collections.Generic.HashSet<int>(competitors.Select(c => c.CompetitorId));
                var champIds = new System.Collections.Generic.HashSet<int>(competitors.Select(c => c.ChampionshipId));

                // Get max round number per championship
                var roundsQuery = _nhSession
                    .CreateSQLQuery(
                        $@"select ct.ChampionshipId, max(s.RoundNumber) 
                           from ChampionshipScore s 
                           join CompetitorChampScores cs on cs.id = s.CompetitorChampScoresId 
                           join ChampionshipTable ct on ct.id = cs.Id 
                           where ct.ChampionshipId in (:ChampionshipIds) 
                           group by ct.ChampionshipId")
                    .SetParameterList("ChampionshipIds", champIds);

                var roundsList = roundsQuery.List<object[]>();
                if (roundsList.Count == 0) return;
                // Maps championship id to its highest recorded round. Convert.ToInt32 accepts
                // whatever numeric type the driver returns for the id and the max.
                var roundsByChamp = roundsList.ToDictionary(x => Convert.ToInt32(x[0]), x => Convert.ToInt32(x[1]));

                // Get championship scores for the competitors
                var csGroupLookup = _nhSession.Query<CompetitorChampScores>()
                    .Where(cs => competitorIds.Contains(cs.Competitor.Id))
                    .ToLookup(cs => cs.Competitor.Id);

                // Calculate championship positions
                var competitorPositions = csGroupLookup
                    .ToDictionary(
                        cs => cs.Key,
                        g => g
                            .Where(cs =>
                            {
                                // A championship missing from roundsByChamp gets 99 as its round.
                                int round = roundsByChamp.TryGetValue(cs.Competitor.Championship.Id, out var r) ? r : 99;
                                return cs.HasEligableScores(round);
                            })
                            .OrderBy(p => p.Position)
                            .Select(p => (int?)p.Position)
                            .FirstOrDefault());

                // Apply positions to competitors
                foreach (var competitor in competitors)
                {
                    // The lowest eligible position wins: records at 3 and 1 give 1. A competitor
                    // with no eligible records gets null from FirstOrDefault on the int? sequence,
                    // and one without any score record also gets null.
                    competitor.ChampionshipPosition = competitorPositions.TryGetValue(competitor.CompetitorId, out var pos) ? pos : null;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to get championship positions", ex);
            }
        }

        /// <summary>
        /// Only competitors in championships with ShowInList are checked; all others get CanDelete
        /// false. The checks run in sequence, and each later lookup receives only the ids not yet
        /// matched. For example, with ids {1,2,3}, if 1 has scores and 2 has results, passings are
        /// checked for {3} only, and 3 is deletable if it has none.
        /// </summary>
        private void SetCanDeleteFlag(EventCompetitorInfo[] competitors)
        {
            var champIds = new System.Collections.Generic.HashSet<int>(competitors.Select(c => c.ChampionshipId));

            var activeChamps = _nhSession.Query<Championship>()
                .Where(c => champIds.Contains(c.Id) && c.ShowInList)
                .Select(c => c.Id)
                .ToList();

            var competitorIds = new System.Collections.Generic.HashSet<int>(
                competitors.Where(c => activeChamps.Contains(c.ChampionshipId))
                    .Select(c => c.CompetitorId));

            var competitorsWithChampScores = FindCompetitorsWithChampScores(competitorIds);
            var competitorsWithResults = FindCompetitorsWithResults(new System.Collections.Generic.HashSet<int>(competitorIds.Except(competitorsWithChampScores)));
            var competitorsWithPassings = FindCompetitorsWithPassings(new System.Collections.Generic.HashSet<int>(competitorIds.Except(competitorsWithChampScores).Except(competitorsWithResults)));

            var competitorsThatCanBeDeleted = new System.Collections.Generic.HashSet<int>(
                competitorIds.Where(c =>
                {
                    bool hasChampScore = competitorsWithChampScores.Contains(c);
                    bool hasResults = competitorsWithResults.Contains(c);
                    bool hasPassings = competitorsWithPassings.Contains(c);

                    return !hasChampScore && !hasResults && !hasPassings;
                }));

            foreach (var competitor in competitors)
            {
                competitor.CanDelete = competitorsThatCanBeDeleted.Contains(competitor.CompetitorId);
            }
        }

        /// <summary>
        /// Returns the subset of the given competitor ids that have any championship score record.
        /// An empty set returns at once without a query.
        /// </summary>
        private System.Collections.Generic.HashSet<int> FindCompetitorsWithChampScores(System.Collections.Generic.HashSet<int> competitorIds)
        {
            if (competitorIds.Count == 0)
                return new System.Collections.Generic.HashSet<int>();

            return new System.Collections.Generic.HashSet<int>(
                _nhSession.Query<CompetitorChampScores>()
                .Where(cs => competitorIds.Contains(cs.Competitor.Id))
                .Select(cs => cs.Competitor.Id)
                .AsEnumerable());
        }

        /// <summary>
        /// Returns the given competitor ids that appear in any confirmed result, found through race
        /// competitor and event competitor. An empty set skips the query.
        /// </summary>
        private System.Collections.Generic.HashSet<int> FindCompetitorsWithResults(System.Collections.Generic.HashSet<int> competitorsIdsToCheck)
        {
            if (competitorsIdsToCheck.Count == 0)
                return new System.Collections.Generic.HashSet<int>();

            return new System.Collections.Generic.HashSet<int>(
                _nhSession.Query<ConfirmedResult>()
                .Where(r => competitorsIdsToCheck.Contains(r.RaceCompetitor.EventCompetitor.Competitor.Id))
                .Select(r => r.RaceCompetitor.EventCompetitor.Competitor.Id)
                .AsEnumerable());
        }

        /// <summary>
        /// Returns the given competitor ids that have any race competitor with at least one
        /// passing. An empty set skips the query.
        /// </summary>
        private System.Collections.Generic.HashSet<int> FindCompetitorsWithPassings(System.Collections.Generic.HashSet<int> competitorsIdsToCheck)
        {
            if (competitorsIdsToCheck.Count == 0)
                return new System.Collections.Generic.HashSet<int>();

            // These null locals serve only as aliases inside the QueryOver expressions and are
            // never read as values.
            RaceCompetitor rc = null;
            EventCompetitor ec = null;
            Competitor c = null;

            // The EXISTS subquery is correlated on rc.Id, so each race competitor row with
            // passings yields its competitor id. A competitor with several such rows is collapsed
            // by the HashSet.
            return new System.Collections.Generic.HashSet<int>(
                _nhSession.QueryOver(() => rc)
                .JoinAlias(() => rc.EventCompetitor, () => ec)
                .JoinAlias(() => ec.Competitor, () => c)
                .WhereRestrictionOn(() => c.Id).IsIn(competitorsIdsToCheck.ToArray())
                .WithSubquery.WhereExists(
                    NHibernate.Criterion.QueryOver.Of<Passing>()
                        .Where(p => p.RaceCompetitor.Id == rc.Id)
                        .Select(p => p.RaceCompetitor.Id))
                .SelectList(list => list.Select(x => c.Id))
                .List<int>());
        }

        /// <summary>
        /// Has three paths. With a championship id found in the event, it uses that championship
        /// alone. With no id and showAllCompetitors set, it concatenates every championship's
        /// competitors, groups and subclasses; an event with no championships then returns three
        /// empty arrays. An id not found in the event, or no id without showAll, falls through to
        /// the event's own entries.
        /// </summary>
        private static (EventCompetitorInfo[] Competitors, CompetitorGroup[] Groups, SubClassInfo[] SubClasses) FindCompetitors(int? championshipId, bool showAllCompetitors, Event evt)
        {
            var comparer = new CompetitorNumberComparer();

            if (championshipId.HasValue)
            {
                var champ = evt.Championships.FirstOrDefault(c => championshipId.HasValue && c.Id == championshipId.Value);
                if (champ != null)
                {
                    // Passes true, so the championship paths never drop non-racing competitors,
                    // whatever the caller asked.
                    var (competitors, groups, subClasses) = GetCompetitorsForChamp(champ, evt, true, comparer);
                    return (competitors.ToArray(), groups.ToArray(), subClasses.ToArray());
                }
            }
            else if (showAllCompetitors)
            {
                var (competitors, groups, subClasses) = evt.Championships.Aggregate(
                    (Empty: Enumerable.Empty<EventCompetitorInfo>(), Groups: Enumerable.Empty<CompetitorGroup>(), SubClasses: Enumerable.Empty<SubClassInfo>()),
                    (agg, champ) =>
                    {
                        // Concat keeps duplicates, so a competitor or group shared by two
                        // championships appears once for each.
                        var (champCompetitors, champGroups, champSubClasses) = GetCompetitorsForChamp(champ, evt, true, comparer);
                        return (
                            agg.Empty.Concat(champCompetitors),
                            agg.Groups.Concat(champGroups),
                            agg.SubClasses.Concat(champSubClasses));
                    });

                return (competitors.ToArray(), groups.ToArray(), subClasses.ToArray());
            }

            // Fallback to returning all event competitors
            return (
                evt.EventCompetitors
                    .Where(ec => showAllCompetitors || ec.IsRacing)
                    .Select(eventCompetitor => eventCompetitor.ToEventCompetitorInfo(evt.NumberDisplayMode))
                    .ToArray(),
                evt.Groups.ToArray(),
                Array.Empty<SubClassInfo>()
            );
        }

        /// <summary>
        /// Returns the championship's competitors in comparer order, each overlaid with its event
        /// entry when one exists. It also returns the event groups whose race class matches the
        /// championship's and the class's subclasses.
        /// </summary>
        private static (System.Collections.Generic.IReadOnlyCollection<EventCompetitorInfo> Competitors,
            System.Collections.Generic.IReadOnlyCollection<CompetitorGroup> Groups,
            System.Collections.Generic.IReadOnlyCollection<SubClassInfo> SubClasses) GetCompetitorsForChamp(Championship champ, Event evt, bool showAllCompetitors, CompetitorNumberComparer comparer)
        {
            // Subclass infos get the transponder flag only when IsOwnerDriver.IsFalse() holds and
            // the event uses a transponder map.
            var subClasses = champ.RaceClass!.SubClasses.ToSubClassInfos(champ.RaceClass, evt.GetGroupForClass(champ.RaceClass), champ.RaceClass.IsOwnerDriver.IsFalse() && evt.UseTransponderMap);
            var groups = evt.Groups.Where(g => g.RaceClass.Id == champ.RaceClass.Id).ToList();

            var competitors = champ.Competitors
                .OrderBy(c => c, comparer)
                .Select(competitor =>
                {
                    var info = competitor.ToEventCompetitorInfo();
                    // Matches by competitor reference equality; an unmatched competitor keeps only
                    // its own info.
                    var eventComp = evt.EventCompetitors.FirstOrDefault(ec => ec.Competitor == competitor);
                    if (eventComp != null)
                    {
                        eventComp.UpdateCompetitorInfo(info, evt.NumberDisplayMode);
                    }
                    return info;
                })
                .Where(c => showAllCompetitors || c.IsRacing)
                .ToList();

            return (competitors, groups, subClasses);
        }

        /// <summary>
        /// Disposes the owned session before the base class.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
