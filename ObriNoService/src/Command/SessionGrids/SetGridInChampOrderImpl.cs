/*
 * Reorders a session's grid by championship standing and returns the new order. Execute loads the
 * session, collects the championships of its event that match the race classes in the session's
 * groups, and maps each race class to its championship table. The incoming competitors are then
 * grouped and handled one group at a time. Within each group, competitors with a championship
 * position come first, ordered by that position. Competitors without one follow in their previous
 * grid order. Grid numbers run on across groups, and the competitor objects from the args are
 * changed in place and returned.
 */
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command.SessionGrids;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Command.SessionGrids
{
    public class SetGridInChampOrderImpl : SessionGridCommandImplBase<
        SetGridInChampOrderArgs, SetGridInChampOrderArgs.Response>
    {
        /// <summary>
        /// Writable NHibernate session used for both the session lookup by key and the championship
        /// table query.
        /// </summary>
        private readonly ISession _nhSession;

        public SetGridInChampOrderImpl(ISession nhSession)
        {
            _nhSession = nhSession;
        }

        /// <summary>
        /// Pairs a competitor DTO with its championship position so the two can be sorted together;
        /// the DTO is a reference type, which is why its properties can be set through this
        /// readonly struct.
        /// </summary>
        private readonly struct CompetitorChampPosition
        {
            public CompetitorChampPosition(Contracts.Dto.SessionCompetitorInfo competitor, int position)
            {
                Competitor = competitor;
                Position = position;
            }

            public Contracts.Dto.SessionCompetitorInfo Competitor { get; }
            public int Position { get; }
        }

        public override SetGridInChampOrderArgs.Response Execute(SetGridInChampOrderArgs args)
        {
            var session = _nhSession.Get<Session>(args.SessionId);
            if (session is null)
            {
                throw new Exception($"Session {args.SessionId} not found");
            }

            // Only race classes that appear in the session's groups are considered, with
            // duplicates removed.
            var classIds = session.Groups.Select(g => g.RaceClass.Id).Distinct().ToList();
            var relevantChamps =
                session.Event.Championships
                    .Where(c => classIds.Contains(c.RaceClass.Id));
            // The ids go into a HashSet, and its Contains is then used inside the LINQ query
            // below.
            var champIds = new HashSet<int>(relevantChamps.Select(c => c.Id));
            // Keyed by race class id, so a competitor's RaceClassId picks its table; two tables
            // for the same race class would make ToDictionary throw on the duplicate key.
            var champsTablesForClass =
                _nhSession.Query<ChampionshipTable>()
                    .Where(t => champIds.Contains(t.Championship.Id))
                    .ToDictionary(
                        t => t.Championship.RaceClass.Id,
                        t => t);

            var newGrid = new List<Contracts.Dto.SessionCompetitorInfo>();
            // Zero-based and not reset per group, so the second group's first competitor continues
            // after the last competitor of the first group.
            var currentGridPosition = 0;
            foreach (var classGroup in GroupCompetitors(
                args.SplitGridByClass,
                args.SessionCompetitors))
            {
                var classCompetitorsWithChampPositions = new List<CompetitorChampPosition>();
                var classCompetitorsWithoutChampPositions = new List<(Contracts.Dto.SessionCompetitorInfo, int?)>();
                foreach (var competitor in classGroup.Competitors)
                {
                    // A competitor whose class has no championship table is placed among those
                    // without a position.
                    if (champsTablesForClass.TryGetValue(
                            competitor.RaceClassId,
                            out var champClassTable) is false)
                    {
                        classCompetitorsWithoutChampPositions.Add((competitor, null));
                        continue;
                    }

                    // Takes that competitor's first row in ScoresToShow; the cast to int? makes
                    // FirstOrDefault return null rather than 0 when the competitor has no row.
                    var champPosition =
                        champClassTable.ScoresToShow
                            .Where(s => s.Competitor.Id == competitor.CompetitorId)
                            .Select(c => (int?)c.Position)
                            .FirstOrDefault();
                    if (champPosition is null)
                    {
                        classCompetitorsWithoutChampPositions.Add((competitor, null));
                        continue;
                    }

                    classCompetitorsWithChampPositions.Add(
                        new CompetitorChampPosition(competitor, champPosition.Value));
                }

                // Ties on championship position keep the earlier grid order. For example, A (champ
                // 2, grid 0), B (champ 1, grid 5) and C (no position, grid 1) become B=0, A=1,
                // C=2.
                foreach (var competitor in
                    classCompetitorsWithChampPositions
                        .OrderBy(c => c.Position)
                        .ThenBy(c => c.Competitor.GridPosition))
                {
                    competitor.Competitor.GridPosition = currentGridPosition++;
                    competitor.Competitor.Qualification = competitor.Position.ToPosition();
                    // Any earlier breakdown is cleared, because the qualification text now comes
                    // from the championship position.
                    competitor.Competitor.QualificationBreakdown = Array.Empty<string>();
                    newGrid.Add(competitor.Competitor);
                }

                // Competitors without a position go after every positioned competitor of the same
                // group, keeping their previous relative order.
                foreach (var (competitor, _) in
                    classCompetitorsWithoutChampPositions
                        .OrderBy(c => c.Item1.GridPosition))
                {
                    competitor.GridPosition = currentGridPosition++;
                    competitor.Qualification = "No championship position";
                    competitor.QualificationBreakdown = Array.Empty<string>();
                    newGrid.Add(competitor);
                }
            }

            // The returned array follows the new grid order, and its entries are the same objects
            // that came in through args.SessionCompetitors.
            return Success(new SetGridInChampOrderArgs.Response
            {
                SessionCompetitors = newGrid.ToArray(),
            });
        }
    }
}
