/*
 * Collects grand prix settings and booked drivers in fields, then turns them into an Event in
 * Build. Build drives an EventBuilder for the event, one championship, one default group and the
 * competitors. It then adds sessions in order: practice, heats from TemplateGridBuilder, and up to
 * three knockout stages made with SessionBuilder. A running session number passes through practice
 * and the stages so their numbers follow on. Per-driver entry flags wait in a dictionary keyed by
 * Competitor and are copied onto the event's entrants once EventBuilder has made them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Builders
{
    /// <summary>
    /// Builds a grand prix event for one race class: optional practice, heats drawn from the heat
    /// templates, then any quarter finals and semi finals and the finals. Each knockout stage takes
    /// its grid from the stage before it; finals calculated on total points take theirs from the
    /// heats.
    /// </summary>
    public class GrandPrixGridBuilder
    {
        /// <summary>
        /// Only used to make the TemplateGridBuilder that draws the heats.
        /// </summary>
        private readonly ITemplateRepository _templateRepository;
        /// <summary>
        /// Booked drivers in entry order; this order carries into the entrants and decides who goes
        /// into which practice session.
        /// </summary>
        private readonly List<Competitor> _competitors = new List<Competitor>();
        /// <summary>
        /// Entry flags are held per Competitor because the EventCompetitor they belong on only
        /// exists after EventBuilder.Build. Being keyed by instance, lookups need the very same
        /// Competitor object.
        /// </summary>
        private readonly Dictionary<Competitor, (bool isNovice, bool emailResults, bool printLaptimes, DateTimeOffset? lastChanged)> _entries =
            new Dictionary<Competitor, (bool, bool, bool, DateTimeOffset?)>();

        private string _eventName;
        private Promoter _promoter;
        private DateTime _startTime;
        /// <summary>
        /// Only used when no drivers are booked, as the number of placeholder drivers to create.
        /// </summary>
        private int _numberOfDrivers;
        private KartAssignmentType _kartAssignmentType;
        private bool _retainKartAcrossSessions;
        private NumberDisplayMode _numberDisplayMode;
        private GridTypeBase _finalsGridType;
        private RaceClass _raceClass;
        private Track _track;
        private PointsSchemeBase _pointScheme;
        private int _heatsPerDriver;
        private int _maxHeatSize;
        private SessionDuration _heatDuration;
        private int _heatResults;
        private int _heatCompetitorResults;
        private int _heatGrids;
        private GridTiebreakBase _tiebreak;
        private int _quarterFinals;
        private int _maxPerQuarterFinal;
        private SessionDuration _quarterFinalDuration;
        private int _semiFinals;
        private int _maxPerSemiFinal;
        private SessionDuration _semiFinalDuration;
        private int _finals;
        private GrandPrixGridCalculationType _finalGridCalculation;
        private int _maxPerFinal;
        private SessionDuration _finalDuration;
        private int _finalResults;
        private int _finalCompetitorResults;
        private int _finalGrids;
        private Championship _championship;
        /// <summary>
        /// Null unless WithChampionship is called; the heats and stages only get a championship
        /// round when it has a value.
        /// </summary>
        private short? _round;
        private PointsSchemeBase _heatChampPointScheme;
        private PointsSchemeBase _quarterFinalChampPointScheme;
        private PointsSchemeBase _semiFinalChampPointScheme;
        private PointsSchemeBase _finalChampPointScheme;
        private bool _useTransponderMap;
        /// <summary>
        /// Null means no practice sessions are made.
        /// </summary>
        private SessionDuration _practiceDuration;
        private int _maxPerPractice;
        private SessionTypeBase _practiceSessionType;
        private string _bookingEventId;
        private string _bookingEventUri;
        private EventSource _bookingEventSource;
        private DateTime? _importDate;
        private bool _publishResults;

        public GrandPrixGridBuilder(ITemplateRepository templateRepository)
        {
            _templateRepository = templateRepository;
        }

        public GrandPrixGridBuilder WithEventName(string eventName) { _eventName = eventName; return this; }
        public GrandPrixGridBuilder WithPromoter(Promoter promoter) { _promoter = promoter; return this; }
        public GrandPrixGridBuilder WithStartTime(DateTime startTime) { _startTime = startTime; return this; }

        /// <summary>
        /// The number of drivers the event is planned for.
        /// </summary>
        public GrandPrixGridBuilder WithNumberOfDrivers(int numberOfDrivers) { _numberOfDrivers = numberOfDrivers; return this; }

        public GrandPrixGridBuilder WithKartAssignmentType(KartAssignmentType kartAssignmentType, bool retainKartAcrossSessions)
        {
            _kartAssignmentType = kartAssignmentType;
            _retainKartAcrossSessions = retainKartAcrossSessions;
            return this;
        }

        public GrandPrixGridBuilder WithNumberDisplayMode(NumberDisplayMode numberDisplayMode) { _numberDisplayMode = numberDisplayMode; return this; }
        public GrandPrixGridBuilder WithFinalsGridType(GridTypeBase gridType) { _finalsGridType = gridType; return this; }
        public GrandPrixGridBuilder WithRaceClass(RaceClass raceClass) { _raceClass = raceClass; return this; }
        public GrandPrixGridBuilder WithTrack(Track track) { _track = track; return this; }
        public GrandPrixGridBuilder WithPointScheme(PointsSchemeBase pointScheme) { _pointScheme = pointScheme; return this; }
        public GrandPrixGridBuilder WithHeatsPerDriver(int heatsPerDriver) { _heatsPerDriver = heatsPerDriver; return this; }
        public GrandPrixGridBuilder WithMaxHeatSize(int maxHeatSize) { _maxHeatSize = maxHeatSize; return this; }
        public GrandPrixGridBuilder WithHeatDuration(SessionDuration duration) { _heatDuration = duration; return this; }
        public GrandPrixGridBuilder WithHeatResults(int numberToPrint) { _heatResults = numberToPrint; return this; }
        public GrandPrixGridBuilder WithHeatCompetitorResults(int numberToPrint) { _heatCompetitorResults = numberToPrint; return this; }
        public GrandPrixGridBuilder WithHeatGrids(int numberToPrint) { _heatGrids = numberToPrint; return this; }
        public GrandPrixGridBuilder WithTiebreak(GridTiebreakBase tiebreak) { _tiebreak = tiebreak; return this; }
        public GrandPrixGridBuilder WithQuarterFinals(int number) { _quarterFinals = number; return this; }
        public GrandPrixGridBuilder WithMaxPerQuarterFinal(int max) { _maxPerQuarterFinal = max; return this; }
        public GrandPrixGridBuilder WithQuarterFinalDuration(SessionDuration duration) { _quarterFinalDuration = duration; return this; }
        public GrandPrixGridBuilder WithSemiFinals(int number) { _semiFinals = number; return this; }
        public GrandPrixGridBuilder WithMaxPerSemiFinal(int max) { _maxPerSemiFinal = max; return this; }
        public GrandPrixGridBuilder WithSemiFinalDuration(SessionDuration duration) { _semiFinalDuration = duration; return this; }

        public GrandPrixGridBuilder WithNumberOfFinals(int number, GrandPrixGridCalculationType gridCalculation)
        {
            _finals = number;
            _finalGridCalculation = gridCalculation;
            return this;
        }

        public GrandPrixGridBuilder WithMaxPerFinal(int max) { _maxPerFinal = max; return this; }
        public GrandPrixGridBuilder WithFinalDuration(SessionDuration duration) { _finalDuration = duration; return this; }
        public GrandPrixGridBuilder WithFinalResults(int numberToPrint) { _finalResults = numberToPrint; return this; }
        public GrandPrixGridBuilder WithFinalCompetitorResults(int numberToPrint) { _finalCompetitorResults = numberToPrint; return this; }
        public GrandPrixGridBuilder WithFinalGrids(int numberToPrint) { _finalGrids = numberToPrint; return this; }

        /// <summary>
        /// The championship the event is a round of.
        /// </summary>
        public GrandPrixGridBuilder WithChampionship(Championship championship, short round)
        {
            _championship = championship;
            _round = round;
            return this;
        }

        public GrandPrixGridBuilder WithHeatChampPointScheme(PointsSchemeBase scheme) { _heatChampPointScheme = scheme; return this; }
        public GrandPrixGridBuilder WithQuarterFinalChampPointScheme(PointsSchemeBase scheme) { _quarterFinalChampPointScheme = scheme; return this; }
        public GrandPrixGridBuilder WithSemiFinalChampPointScheme(PointsSchemeBase scheme) { _semiFinalChampPointScheme = scheme; return this; }
        public GrandPrixGridBuilder WithFinalChampPointScheme(PointsSchemeBase scheme) { _finalChampPointScheme = scheme; return this; }
        public GrandPrixGridBuilder WithTransponderMap() { _useTransponderMap = true; return this; }

        public GrandPrixGridBuilder WithPractice(SessionDuration duration, int maxPerPractice, SessionTypeBase practiceSessionType)
        {
            _practiceDuration = duration;
            _maxPerPractice = maxPerPractice;
            _practiceSessionType = practiceSessionType;
            return this;
        }

        public GrandPrixGridBuilder WithBookingEventId(string bookingEventId) { _bookingEventId = bookingEventId; return this; }
        public GrandPrixGridBuilder WithBookingEventUri(string bookingEventUri) { _bookingEventUri = bookingEventUri; return this; }
        public GrandPrixGridBuilder WithBookingEventSource(EventSource eventSource) { _bookingEventSource = eventSource; return this; }
        public GrandPrixGridBuilder WithImportDate(DateTime importDate) { _importDate = importDate; return this; }
        public GrandPrixGridBuilder WithPublishedResults() { _publishResults = true; return this; }

        /// <summary>
        /// Enters a booked driver in the event's race class.
        /// </summary>
        public GrandPrixGridBuilder WithCompetitor(string number, string name, RaceClass raceClass, bool isNovice, string subClass,
            int? transponderNumber, string externalId, bool emailResults, bool printLaptimes, DateTimeOffset? lastChanged,
            string resultsNickname, bool hideOnResults)
        {
            var competitor = new Competitor
            {
                Number = number,
                Name = name,
                RaceClass = raceClass,
                SubClass = subClass,
                ExternalId = externalId,
                ResultsNickname = resultsNickname,
                HideOnResults = hideOnResults,
                WasImported = !string.IsNullOrWhiteSpace(externalId)
            };
            if (transponderNumber.HasValue)
            {
                competitor.PersonalTransponder = transponderNumber.Value;
            }

            _competitors.Add(competitor);
            // Each call makes a new Competitor, so every booked driver gets its own entry even
            // when two share a number or name.
            _entries[competitor] = (isNovice, emailResults, printLaptimes, lastChanged);
            return this;
        }

        /// <summary>
        /// Builds the event with its competitors and sessions; sessionTypes gives the session type
        /// for an id of SessionTypeBase.
        /// </summary>
        public Event Build(Func<int, SessionTypeBase> sessionTypes)
        {
            // Without a championship, a dummy one for the race class is used, and all competitors
            // are assigned to it below.
            var championship = _championship ?? Championship.CreateDummy(_raceClass);
            // This single group is shared by the event, every competitor, the practice sessions
            // and the heats.
            var group = CompetitorGroup.DefaultFor(_raceClass, _useTransponderMap);

            // All competitors are signed on, so every entrant is racing once the event is built.
            var eventBuilder = new EventBuilder()
                .WithName(_eventName)
                .WithDate(_startTime.Date)
                .WithStartTime(_startTime)
                .WithType(EventType.GrandPrix)
                .WithTrack(_track)
                .WithPromoter(_promoter)
                .WithKartAssignment(_kartAssignmentType, _retainKartAcrossSessions)
                .WithNumberDisplayMode(_numberDisplayMode)
                .WithChampionship(championship)
                .WithCompetitorGroup(group)
                .WithAllCompetitorsSignedOn();
            // Optional settings are only passed when set, leaving the EventBuilder defaults
            // otherwise; the booking source is skipped when it is EventSource.None.
            if (_useTransponderMap) eventBuilder.WithTransponderMap();
            if (_bookingEventId != null) eventBuilder.WithBookingEventId(_bookingEventId);
            if (_bookingEventUri != null) eventBuilder.WithBookingEventUri(_bookingEventUri);
            if (_bookingEventSource != EventSource.None) eventBuilder.WithBookingEventSource(_bookingEventSource);
            if (_importDate.HasValue) eventBuilder.WithImportDate(_importDate.Value);
            if (_publishResults) eventBuilder.PublishResultsToWeb();

            // Without booked drivers the event gets its number of drivers as numbered places,
            // "Driver 1" onwards, as the endurance event makes them.
            if (_competitors.Count == 0)
            {
                for (var i = 1; i <= _numberOfDrivers; i++)
                {
                    // Example: with no bookings and 3 drivers, competitors "1", "2" and "3" named
                    // "Driver 1" to "Driver 3" are added through this builder's own
                    // WithCompetitor, so each also gets an entry with every flag false.
                    WithCompetitor(i.ToString(), "Driver " + i, _raceClass, false, null, null, null, false, false, null, null, false);
                }
            }

            foreach (var competitor in _competitors)
            {
                // Setting the championship first means EventBuilder.WithCompetitor sees a
                // championship and skips looking for one by class.
                competitor.Championship = championship;
                eventBuilder.WithCompetitor(competitor, group);
            }

            var evt = eventBuilder.Build();
            var entrants = evt.EventCompetitors.ToList();
            foreach (var entrant in entrants)
            {
                // The entrants are the competitors added in the loop above, so each is found in
                // _entries by the same instance.
                var (isNovice, emailResults, printLaptimes, lastChanged) = _entries[entrant.Competitor];
                entrant.IsNovice = isNovice;
                entrant.EmailResults = emailResults;
                entrant.PrintLaptimes = printLaptimes;
                entrant.BookingLastChange = lastChanged;
            }

            // Session numbers start at 1; AddPractice returns the next free number.
            var number = 1;
            number = AddPractice(evt, entrants, group, number);

            var heatBuilder = new TemplateGridBuilder(_templateRepository, null)
                .WithGroups(new List<CompetitorGroup> { group })
                .WithGroupName(_raceClass.Name)
                .WithCompetitors(entrants)
                .WithTrack(_track);
            heatBuilder.MaxInRace = _maxHeatSize;
            heatBuilder.HeatsPerCompetitor = _heatsPerDriver;
            heatBuilder.HeatSessionType = sessionTypes(SessionTypeBase.RACING);
            heatBuilder.HeatDuration = _heatDuration;
            // Empty lists stand for no scheme, so the template builder always receives a list.
            heatBuilder.HeatGridPoints = _pointScheme == null ? new List<PointsSchemeBase>() : new List<PointsSchemeBase> { _pointScheme };
            heatBuilder.HeatChampPoints = _heatChampPointScheme == null ? new List<PointsSchemeBase>() : new List<PointsSchemeBase> { _heatChampPointScheme };
            heatBuilder.HeatChampRound = _round;
            heatBuilder.GridTiebreak = _tiebreak;
            heatBuilder.NumberOfHeatResults = _heatResults;
            heatBuilder.NumberOfHeatGrids = _heatGrids;
            heatBuilder.NumberOfHeatCompetitorResults = _heatCompetitorResults;
            // CreateHeats draws the heats and CreateSessions adds them to the event. The list is
            // kept for the total-points finals as well as for the first knockout stage.
            var heats = heatBuilder.CreateSessions(evt, heatBuilder.CreateHeats(), null).Sessions.ToList();

            // Quarter finals, semi finals and finals all use the FINAL session type.
            var finalType = sessionTypes(SessionTypeBase.FINAL);
            var previous = heats;
            // A stage with no sessions hands back its input, so with no quarter finals the semi
            // finals grid from the heats, and with neither the finals do.
            previous = AddStage(evt, previous, "Quarter Final", "qf", _quarterFinals, _maxPerQuarterFinal, _quarterFinalDuration, _quarterFinalChampPointScheme, finalType, ref number);
            previous = AddStage(evt, previous, "Semi Final", "sf", _semiFinals, _maxPerSemiFinal, _semiFinalDuration, _semiFinalChampPointScheme, finalType, ref number);
            // Finals calculated on total points grid from the heats whatever knockout stages ran;
            // otherwise from the last stage that had sessions.
            AddStage(evt, _finalGridCalculation == GrandPrixGridCalculationType.TotalPoints ? heats : previous, "Final", "f", _finals, _maxPerFinal,
                _finalDuration, _finalChampPointScheme, finalType, ref number);

            return evt;
        }

        /// <summary>
        /// Practice sessions of at most the practice size, the entrants in entry order; none
        /// without a practice duration.
        /// </summary>
        private int AddPractice(Event evt, IList<EventCompetitor> entrants, CompetitorGroup group, int number)
        {
            if (_practiceDuration == null)
            {
                return number;
            }

            // A size of zero or less puts all entrants in one session, with at least 1 so the
            // division below never divides by zero.
            var size = _maxPerPractice > 0 ? _maxPerPractice : Math.Max(1, entrants.Count);
            // Example: 25 entrants with a size of 10 give ceil(2.5) = 3 sessions of 10, 10 and 5.
            // With no entrants there is still one session, which is empty.
            var sessions = Math.Max(1, (int)Math.Ceiling(entrants.Count / (double)size));
            for (var i = 0; i < sessions; i++)
            {
                var builder = new SessionBuilder()
                    .WithNumber(number++)
                    .WithName(sessions > 1 ? $"Practice {i + 1}" : "Practice")
                    .WithGridKey("p", i + 1, group.GenerateGridKey())
                    .WithType(_practiceSessionType)
                    .WithDuration(_practiceDuration)
                    .WithTrack(_track)
                    .WithGroups(new[] { group });
                var position = 1;
                // Session i takes the entrants from position i times size, with grid positions
                // restarting at 1 in each session.
                foreach (var entrant in entrants.Skip(i * size).Take(size))
                {
                    builder.WithCompetitor(position++, entrant);
                }

                builder.Build(evt);
            }

            // The next free session number, used by the heats and stages that follow.
            return number;
        }

        /// <summary>
        /// One knockout stage of sessions, each gridded from all of the qualifying sessions with at
        /// most maxPerRace taken. Returns the stage's sessions, or the qualifying sessions when the
        /// stage has none.
        /// </summary>
        private List<Session> AddStage(Event evt, List<Session> qualifying, string name, string keyPrefix, int numberOfSessions, int maxPerRace,
            SessionDuration duration, PointsSchemeBase champPoints, SessionTypeBase sessionType, ref int number)
        {
            if (numberOfSessions <= 0)
            {
                return qualifying;
            }

            var stage = new List<Session>();
            // The counter moves past the highest session number already in the event, because the
            // heats were numbered without this counter. For example, if practice took 1 and 2 and
            // the heats end at 8, the counter goes from 3 to 9.
            number = Math.Max(number, evt.Sessions.Any() ? evt.Sessions.Max(s => s.Number) + 1 : 1);
            for (var i = 0; i < numberOfSessions; i++)
            {
                var builder = new SessionBuilder()
                    .WithNumber(number++)
                    .WithName(numberOfSessions > 1 ? $"{name} {(char)('A' + i)}" : name)
                    .WithGridKey(keyPrefix, i + 1, _raceClass.Code)
                    .WithType(sessionType)
                    .WithDuration(duration)
                    .WithTrack(_track)
                    .WithGridType(_finalsGridType)
                    .WithTiebreak(_tiebreak)
                    .WithNumberOfQualifiers((short)maxPerRace)
                    .NumberOfResultsToPrint((short)_finalResults)
                    .NumberOfGridsToPrint((short)_finalGrids)
                    .NumberOfCompetitorResultsToPrint((short)_finalCompetitorResults);
                // Championship points, and the round when there is one, are only set when the
                // stage has a scheme.
                if (champPoints != null)
                {
                    builder.WithChampPoints(champPoints, false);
                    if (_round.HasValue) builder.WithChampRound(_round.Value);
                }

                foreach (var session in qualifying)
                {
                    // Every session of the stage lists all the qualifying sessions as its heats;
                    // each session's share is limited by its number of qualifiers.
                    builder.WithHeat(session);
                }

                stage.Add(builder.Build(evt));
            }

            return stage;
        }
    }
}
