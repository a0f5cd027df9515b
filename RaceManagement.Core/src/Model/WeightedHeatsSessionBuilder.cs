/*
 * Builds a programme of two heats and two finals for one competitor group, seeding the heats from
 * each competitor's earlier grid positions rather than from qualifying results. CreateRaces turns
 * past grids into a weighting, orders competitors by it and spreads them outward from the middle
 * of one list. ApplyTemplate then uses that list for heat 1 and its reverse for heat 2.
 * CreateSessions lets the base class turn those races into sessions and appends two finals built
 * from Final1Config and Final2Config. HeatPoints feeds the heats, while FinalPoints,
 * FinalsSessionType and both configs feed the finals; the configs must be set before
 * CreateSessions because their members are read directly.
 */
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using ObriNo.Core.Model;
using ObriNo.Core.Extensions;

namespace RaceManagement.Core.Model
{
    public class WeightedHeatsSessionBuilder : SessionBuilder, IPremClubmanHeatsSessionBuilder
    {
        /// <summary>
        /// Group being seeded; its string form prefixes both heat names and fills the final name
        /// templates.
        /// </summary>
        private readonly CompetitorGroup _group;
        private readonly IEnumerable<EventCompetitor> _groupCompetitors;
        /// <summary>
        /// Earlier grid entries that may cover many competitors and events; only entries for
        /// competitors in this group count toward a weighting.
        /// </summary>
        private readonly IList<CompetitorGrid> _previousGrids;

        /// <summary>
        /// Gives the base builder empty session and merge arrays, so seeding comes only from
        /// previousGrids; the three reverse flags are passed through unchanged.
        /// </summary>
        public WeightedHeatsSessionBuilder(CompetitorGroup group, IEnumerable<EventCompetitor> competitors, IList<CompetitorGrid> previousGrids, bool reverseDnf, bool reverseDns, bool reverseDsq)
            : base(new Session[0], new Merge[0], false, 0, false, reverseDnf, reverseDns, reverseDsq)
        {
            _group = group;
            this._groupCompetitors = competitors;
            _previousGrids = previousGrids;
        }

        public List<NewRaceInfo> CreateRaces(SessionTypeBase sessionType, GridTypeBase gridType, Track track)
        {
            // For each group competitor, takes the best (lowest) grid position in each earlier
            // event and averages these. For example, positions 3 and 5 in one event and 1 in
            // another give bests of 3 and 1, so the average is 2.
            var bestRoundGrids = _previousGrids.
                Where(pg => _groupCompetitors.Any(c => pg.Competitor == c.Competitor)).
                GroupBy(pg => pg.Competitor).
                Select(g => new
                {
                    Competitor = g.Key,
                    Grid = g,
                    Average = g.GroupBy(x => x.Event).Select(
                        eg => eg.Min(y => y.GridPosition)).Average(x=>(int)x)
                }).ToList();
            // Competitors with no earlier grids weigh 0 and therefore sort first; OrderBy is
            // stable, so ties keep the order in which competitors were passed in.
            var modifiedCompetitorsOrder = _groupCompetitors.Select(
                c => new { c, val = bestRoundGrids.FirstOrDefault(x => x.Competitor == c.Competitor) }).
                Select(a => new { Competitor = a.c, Weighting = a.val == null ? 0 : a.val.Average }).
                OrderBy(x => x.Weighting);


            // add competitors into list. If even index insert at front of list,
            // if odd add at back of list
            var competitorMap = new List<EventCompetitor>(_groupCompetitors.Count());
            var cloneIndex = 0;
            // With sorted order A,B,C,D,E the map becomes E,C,A,B,D: the lowest weighting lands in
            // the middle and higher weightings alternate outward to both ends.
            foreach (var competitor in modifiedCompetitorsOrder)
            {
                if (cloneIndex % 2 == 0)
                {
                    competitorMap.Insert(0, competitor.Competitor);
                }
                else
                {
                    competitorMap.Add(competitor.Competitor);
                }
                cloneIndex++;
            }
            return ApplyTemplate(competitorMap, sessionType, gridType, track);
        }

        protected override (List<Qualification>, string, double) CreateQualifications(Event evt, IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges)
        {
            throw new System.NotImplementedException("Call CreateRaces instead");
        }

        /// <summary>
        /// Heat 1 grids competitors in map order and heat 2 in reverse, so each competitor's two
        /// positions add up to count minus one. For example, E in E,C,A,B,D starts at 0 and then at
        /// 4.
        /// </summary>
        private List<NewRaceInfo> ApplyTemplate(IList<EventCompetitor> competitorMap, SessionTypeBase sessionType, GridTypeBase gridType, Track track)
        {
            var newRaces = new List<NewRaceInfo>();

            var heat = new NewRaceInfo(
                $"{_group} Heat 1",
                track.Name,
                competitorMap.Count,
                0,
                sessionType,
                HeatPoints,
                grid: gridType);
            heat.Duration = SessionDuration.WithTime(7.Minutes());
            newRaces.Add(heat);
            for (var i = 0; i < competitorMap.Count; i++)
            {
                heat.AddQualification(new Qualification(
                    competitorMap[i],
                    (short)i,
                    string.Empty,
                    Enumerable.Empty<string>(),
                    Enumerable.Empty<string>(),
                    disqualified: false, dnf: false, dns: false));
            }

            heat = new NewRaceInfo(
                $"{_group} Heat 2",
                track.Name,
                competitorMap.Count,
                0,
                sessionType,
                HeatPoints,
                grid: gridType);
            heat.Duration = SessionDuration.WithTime(7.Minutes());
            newRaces.Add(heat);
            // The post-increment gives the last map entry position 0 and the first entry position
            // Count-1.
            short grid=0;
            for (var i = competitorMap.Count - 1; i >= 0; i--)
            {
                heat.AddQualification(new Qualification(
                    competitorMap[i],
                    grid++,
                    string.Empty,
                    Enumerable.Empty<string>(),
                    Enumerable.Empty<string>(),
                    disqualified: false, dnf: false, dns: false));
            }

            return newRaces;
        }

        public override Session CreateSession(List<Qualification> qualification)
        {
            throw new System.NotImplementedException();
        }

        public IEnumerable<PointsSchemeBase> HeatPoints { get; set; }
        public IEnumerable<PointsSchemeBase> FinalPoints { get; set; }

        public FinalConfiguration Final1Config { get; set; }
        public FinalConfiguration Final2Config { get; set; }

        public SessionTypeBase FinalsSessionType { get; set; }

        /// <summary>
        /// The base heat sessions are created first so that the finals can take their numbers and
        /// qualifying sessions from them. Final 2 is built after Final 1 has been added to the
        /// list, so its qualifying sessions include Final 1 and its number follows Final 1's.
        /// </summary>
        public override List<Session> CreateSessions(Event @event, List<NewRaceInfo> newRaces)
        {
            var sessions = base.CreateSessions(@event, newRaces);

            // Both finals score FinalPoints as both heat and championship points; each
            // NameTemplate is formatted with the group as argument 0.
            var session = this.CreateSession(
                @event: @event,
                sessionName: string.Format(Final1Config.NameTemplate, _group),
                heats: sessions,
                gridType: Final1Config.GridType,
                heatPoints: FinalPoints,
                champPoints: FinalPoints,
                repechage: null,
                autoQualifiers: 40,
                numberToQualify: 0,
                roundNumber: Final1Config.RoundNumber,
                duration: SessionDuration.WithTime(10.Minutes()));
            sessions.Add(session);

            session = this.CreateSession(
                @event: @event,
                sessionName: string.Format(Final2Config.NameTemplate, _group),
                heats: sessions,
                gridType: Final2Config.GridType,
                heatPoints: FinalPoints,
                champPoints: FinalPoints,
                repechage: null,
                autoQualifiers: 40,
                numberToQualify: 0,
                roundNumber: Final2Config.RoundNumber,
                duration: SessionDuration.WithTime(10.Minutes()));
            sessions.Add(session);

            return sessions;
        }

        private Session CreateSession(
            Event @event,
            string sessionName,
            List<Session> heats,
            GridTypeBase gridType,
            IEnumerable<PointsSchemeBase> heatPoints,
            IEnumerable<PointsSchemeBase> champPoints,
            Session repechage,
            short autoQualifiers,
            short numberToQualify,
            short? roundNumber,
            SessionDuration duration)
        {
            
            // Matching by name lets a rerun update an existing final instead of adding a
            // duplicate. Its point schemes are cleared so that the loops below do not append them
            // a second time.
            var session = @event.Sessions.FirstOrDefault(s => s.Name == sessionName);
            if (session == null)
            {
                session = new Session();
                @event.AddSession(session);
            }
            else
            {
                session.PointSchemes.Clear();
            }

            session.Name = sessionName;
            // Numbers the final one past the highest-numbered session in heats; an empty heats
            // list makes Max throw InvalidOperationException.
            session.Number = heats.Max(x=>x.Number) + 1;
            session.Status = RaceStatus.NotStarted;
            session.Track = @event.Track;
            session.SessionType = FinalsSessionType;
            session.PublishLiveResults = true;
            session.GridType = gridType;
            
            session.RefreshQualifyingSessions(heats, new List<CompetitorGroup>());
            session.Repechage = repechage;
            // With no repechage, the final gets 40 automatic qualifiers and 0 to qualify, whatever
            // values were passed in.
            session.AutomaticQualifiers = repechage == null ? (short)40 : autoQualifiers;
            session.NumberToQualify = repechage == null ? (short)0 : numberToQualify;

            session.Duration = duration;

            // A null points list is skipped, leaving the session with only the other type's
            // schemes.
            if (heatPoints != null)
            {
                foreach (var heatPointsScheme in heatPoints)
                {
                    session.PointSchemes.Add(new SessionPointScheme { PointScheme = heatPointsScheme, PointSchemeType = PointSchemeType.Heat });
                }
            }

            if (champPoints != null)
            {
                foreach (var heatPointsScheme in champPoints)
                {
                    session.PointSchemes.Add(new SessionPointScheme { PointScheme = heatPointsScheme, PointSchemeType = PointSchemeType.Champ });
                }
            }

            session.ChampRound = roundNumber;

            return session;
        }
    }
}
