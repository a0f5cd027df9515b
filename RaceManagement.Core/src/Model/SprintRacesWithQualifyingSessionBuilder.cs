/*
 * Splits one competitor group into randomly drawn qualifying races and then chains finals sessions
 * onto those races. CreateRaces must run first: it fixes the number of groups and returns race
 * descriptions filled by random draw. CreateSessions then turns those descriptions into event
 * sessions through the base builder and adds up to four finals. Each second-round final is fed by
 * the matching first-round final, and the B finals serve as repechages for the A finals. Finals
 * are looked up by name and reused, and qualifying races carry any same-named existing session to
 * the base builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Creates Qualifying Races, in which competitors are placed in groups.
    /// Use to calculate all qualifying races, and overall session with repechages
    /// </summary>
    public class SprintRacesWithQualifyingSessionBuilder : SessionBuilder, ISprintRacesWithQualifyingSessionBuilder
    {
        /// <summary>
        /// Shared seed that each thread's Random increments once, so generators created on
        /// different threads within the same tick still start from different seeds.
        /// </summary>
        private static int _seed = Environment.TickCount;
        /// <summary>
        /// One Random per thread, because a System.Random instance is not safe for concurrent use;
        /// each is created on first use in its thread.
        /// </summary>
        private static readonly ThreadLocal<Random> RandomWrapper = new ThreadLocal<Random>(() =>
            new Random(Interlocked.Increment(ref _seed)));
        
        private readonly CompetitorGroup _group;
        private readonly IEnumerable<EventCompetitor> _competitors;
        private int _numberOfGroups;
        
        public SprintRacesWithQualifyingSessionBuilder(CompetitorGroup group,
            IEnumerable<EventCompetitor> competitors,
            bool reverseDnf,
            bool reverseDns, 
            bool reverseDsq) : base(Array.Empty<Session>(), Array.Empty<Merge>(), false, 0, false, 
            reverseDnf, reverseDns, reverseDsq)
        {
            _group = group;
            _competitors = competitors;
        }

        public PointsSchemeBase QualifyingPoints { get; set; }
        public PointsSchemeBase BFinal1Points { get; set; }
        public PointsSchemeBase BFinal2Points { get; set; }
        public PointsSchemeBase AFinalPoints { get; set; }
        public FinalConfiguration AFinal1Config { get; set; }
        public FinalConfiguration BFinal1Config { get; set; }
        public FinalConfiguration AFinal2Config { get; set; }
        public FinalConfiguration BFinal2Config { get; set; }
        public SessionTypeBase FinalsSessionType { get; set; }
        public SessionDuration QualifyingDuration { get; set; }
        public SessionDuration FinalDuration { get; set; }

        public List<NewRaceInfo> CreateRaces(int numberOfGroups, SessionTypeBase qualifyingSessionType, 
            GridTypeBase gridType, Track track)
        {
            _numberOfGroups = numberOfGroups;
            var competitorMap = RandomizeCompetitors(_group);
            return CreateGroups(competitorMap, qualifyingSessionType, gridType, track);
        }
     
        /// <summary>
        /// Qualifications for this builder come from the random draw in CreateRaces, so the base
        /// class's qualification step is not supported here.
        /// </summary>
        protected override (List<Qualification> qualifications, string qualificationText, double percentage) CreateQualifications(Event evt, IReadOnlyCollection<Session> qualifyingSessions, IReadOnlyCollection<Merge> qualifyingMerges)
        {
            throw new NotImplementedException("Call CreateRaces instead");
        }
        
        private List<NewRaceInfo> CreateGroups(List<EventCompetitor> competitorMap, SessionTypeBase qualifyingSessionType, GridTypeBase gridType, Track track)
        {
            var raceInfo = new List<NewRaceInfo>();
            
            // Capacity per race is the group size rounded up, e.g. 10 competitors in 3 groups
            // gives ceil(3.33) = 4 for every race.
            var raceCompetitors = (int)Math.Ceiling((double)competitorMap.Count / _numberOfGroups);
            for (var i = 1; i <= _numberOfGroups; i++)
            {
                // The race name comes from the first competitor's group name, so the filtered list
                // must hold at least one competitor.
                var retVal = new NewRaceInfo($"{competitorMap[0].GetGroupName()} Group {i} Qualifying", track.Name, raceCompetitors,
                    0, qualifyingSessionType, new[] { QualifyingPoints }, null, gridType)
                    {
                        Duration = QualifyingDuration,
                    };
                raceInfo.Add(retVal);
            }
            
            // Deals competitors like cards: each pass visits every group once in a freshly
            // shuffled order and gives it one randomly picked competitor, so race sizes differ by
            // at most one. With 10 competitors and 3 groups, three full passes give each race 3,
            // and the last pass places the tenth in whichever race the shuffled order puts first.
            while (competitorMap.Count > 0)
            {
                var groupMap = CreateGroupMap(_numberOfGroups);
                for (var i = 0; i < groupMap.Length; i++)
                {
                    if (competitorMap.Count > 0)
                    {
                        var index = RandomWrapper.Value.Next(0, competitorMap.Count);
                        var competitor = competitorMap[index];
                        competitorMap.RemoveAt(index);

                        raceInfo[groupMap[i]].AddQualification(new Qualification(
                            competitor,
                            (short)raceInfo[groupMap[i]].NumberOfCompetitors,
                            "",
                            Enumerable.Empty<string>(),
                            Enumerable.Empty<string>(),
                            false,
                            false,
                            false));
                    }
                }
            }

            return raceInfo;
        }

        /// <summary>
        /// Returns a random permutation of 0..numberOfGroups-1 by repeatedly removing a random
        /// remaining index, e.g. 3 groups may give [2, 0, 1].
        /// </summary>
        private int[] CreateGroupMap(int numberOfGroups)
        {
            var indices = new int[numberOfGroups];
            var entries = new List<int>();
            
            for (var i = 0; i < numberOfGroups; i++)
            {
                entries.Add(i);
            }

            var j = 0;
            while (entries.Count > 0)
            {
                var index = RandomWrapper.Value.Next(0, entries.Count);
                indices[j++] = entries[index];
                entries.RemoveAt(index);
            }

            return indices;
        }

        /// <summary>
        /// Keeps only the competitors whose group id matches the given group, in shuffled order.
        /// </summary>
        private List<EventCompetitor> RandomizeCompetitors(CompetitorGroup group)
        {
            var retVal = _competitors.Where(c => c.Group.Id == group.Id).ToList();
            retVal.Shuffle();
            return retVal;
        }

        public override Session CreateSession(List<Qualification> qualification)
        {
            throw new NotImplementedException();
        }

        public List<Session> CreateSessions(Event @event, List<NewRaceInfo> newRaces)
        {
            foreach (var ns in newRaces)
            {
                ns.ExistingSession = @event.Sessions.FirstOrDefault(s => s.Name == ns.RaceName);
            }

            // nr holds the qualifying sessions, which are the heats for both first-round finals.
            var nr = base.CreateSessions(@event, newRaces);
            
            var retVal = new List<Session>();
            Session bConsolation1 = null;
            Session aConsolation1 = null;
            if (BFinal1Config != null)
            {
                // B Final 1 draws from all qualifying heats with no repechage; because repechage
                // is null, the private CreateSession stores 40 automatic qualifiers and 0 to
                // qualify whatever counts are passed.
                bConsolation1 = CreateSession(@event, string.Format(BFinal1Config.NameTemplate, _group), nr, BFinal1Config.GridType, BFinal1Points, BFinal1Points, null, 40,
                    4, 0, BFinal1Config.RoundNumber, FinalDuration, BFinal1Config.GridTiebreak);
                retVal.Add(bConsolation1);
            }

            if (AFinal1Config != null)
            {
                // With a B Final 1 present, A Final 1 gets 20 automatic qualifiers and
                // NumberToQualify 4 with B Final 1 as repechage; without it, 40 and 0.
                var autoQualifiers = BFinal1Config == null ? (short)40 : (short)20;
                var numberToQualify = BFinal1Config == null ? (short)0 : (short)4;
                aConsolation1 = CreateSession(@event, string.Format(AFinal1Config.NameTemplate, _group), nr, AFinal1Config.GridType, AFinalPoints, AFinalPoints, bConsolation1, autoQualifiers,
                    numberToQualify, 0, AFinal1Config.RoundNumber, FinalDuration, AFinal1Config.GridTiebreak);
                retVal.Add(aConsolation1);
            }

            // Returned order is the qualifying sessions, then B Final 1 and A Final 1, then B
            // Final 2 and A Final 2, leaving out any final whose configuration is null.
            var mainRaces = new List<Session>(nr);
            mainRaces.AddRange(retVal);
            
            Session bConsolation2 = null;
            if (BFinal2Config != null)
            {
                // B Final 2 uses only B Final 1 as its heat and is the one final built with
                // numberToSkip 4, the same count A Final 1 is given to qualify from B Final 1.
                var heats = new List<Session> {bConsolation1};
                bConsolation2 = CreateSession(@event, string.Format(BFinal2Config.NameTemplate, _group), heats, BFinal2Config.GridType, BFinal2Points, BFinal2Points, null, 40,
                    0, 4,BFinal2Config.RoundNumber , FinalDuration, BFinal2Config.GridTiebreak);
                mainRaces.Add(bConsolation2);
            }

            if (AFinal2Config != null)
            {
                // A Final 2 reads from A Final 1 alone, with B Final 2 as repechage: 24 automatic
                // qualifiers and 2 to qualify when BFinal1Config is set, else 40 and 0.
                var autoQualifiers = BFinal1Config == null ? (short)40 : (short)24;
                var heats = new List<Session> {aConsolation1};
                var numberToQualify = BFinal1Config == null ? (short)0 : (short)2;
                var aConsolation2 = CreateSession(@event, string.Format(AFinal2Config.NameTemplate, _group), heats, AFinal2Config.GridType, AFinalPoints, AFinalPoints, bConsolation2,
                    autoQualifiers, numberToQualify, 0, AFinal2Config.RoundNumber, FinalDuration, AFinal2Config.GridTiebreak);
                mainRaces.Add(aConsolation2);
            }
            
            return mainRaces;
        }
        
        /// <summary>
        /// Creates or updates the finals session named sessionName; every call resets status,
        /// track, type, grid and qualifying links, so running CreateSessions again rebuilds the
        /// finals in place.
        /// </summary>
        private Session CreateSession(Event @event, string sessionName, List<Session> heats, GridTypeBase gridType, PointsSchemeBase heatPoints, PointsSchemeBase champPoints, Session repechage, short autoQualifiers,
            short numberToQualify, short numberToSkip, short? roundNumber, SessionDuration duration, GridTiebreakBase gridTiebreak)
        {
            // A reused session has its point schemes cleared so the entries added below are not
            // duplicated.
            var session = @event.Sessions.FirstOrDefault(s => s.Name == sessionName);
            if (session == null)
            {
                session = new Session();
                @event.AddSession(session);
            }
            else
                session.PointSchemes.Clear();

            session.Name = sessionName;
            // Computed after the session is part of the event, so the maximum includes the session
            // itself and a reused session moves past every other number.
            session.Number = @event.Sessions.Max(x => x.Number) + 1;
            session.Status = RaceStatus.NotStarted;
            session.Track = @event.Track;
            session.SessionType = FinalsSessionType;
            session.PublishLiveResults = true;
            session.GridType = gridType;

            session.RefreshQualifyingSessions(heats, new List<CompetitorGroup>());
            session.Repechage = repechage;
            // Without a repechage the passed counts are ignored and 40 automatic qualifiers with 0
            // to qualify are stored.
            session.AutomaticQualifiers = (short?)(repechage == null ? 40 : autoQualifiers);
            session.NumberToQualify = (short?)(repechage == null ? 0 : numberToQualify);
            session.Duration = duration;
            session.GridTiebreak = gridTiebreak;

            // Callers pass the same scheme for heat and championship, so each final gets two
            // entries pointing at one scheme.
            if (heatPoints != null)
            {
                session.PointSchemes.Add(new SessionPointScheme()
                {
                    PointScheme = heatPoints,
                    PointSchemeType = PointSchemeType.Heat
                });
            }

            if (champPoints != null)
            {
                session.PointSchemes.Add(new SessionPointScheme()
                {
                    PointScheme = champPoints,
                    PointSchemeType = PointSchemeType.Champ
                });
            }

            session.NumberToSkip = numberToSkip;
            session.ChampRound = roundNumber;
            
            return session;
        }
    }
}
