/*
 * Collects session settings through chained calls and writes them onto a session in Build. Each
 * With method only stores a value or sets a flag in a field, so calls can come in any order and
 * the last call for a setting wins, except where a method appends to a list. Build copies over
 * only the settings that were actually given: on an existing session anything left unset keeps its
 * stored value, and a flag that was never set is not cleared. Build then sets points schemes,
 * groups, qualifying heats and merges, and the grid, and adds the session to the event last, only
 * when the session is new.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// The step-by-step form of the builder: each With call records a setting, and Build writes
    /// them onto a new session added to the event, or onto the existing session it was given.
    /// </summary>
    public partial class SessionBuilder
    {
        /// <summary>
        /// The grid wanted, in call order. Position stays an int here and is cast to short in
        /// Build. A null TeamDrivers becomes an empty list there.
        /// </summary>
        private readonly List<(int Position, EventCompetitor Competitor, IEnumerable<string> TeamDrivers)> _competitors = new List<(int, EventCompetitor, IEnumerable<string>)>();
        /// <summary>
        /// Both WithHeat and WithHeats append here, so heats from several calls add up.
        /// </summary>
        private readonly List<Session> _heats = new List<Session>();
        private readonly List<Merge> _merges = new List<Merge>();
        /// <summary>
        /// Nullable and flag fields mark whether a setting was given at all. Build skips a null
        /// value or a false flag, so the session's current value stays.
        /// </summary>
        private int? _number;
        private string _name;
        private SessionTypeBase _sessionType;
        private SessionDuration _duration;
        private short? _numberOfResultsToPrint;
        private short? _numberOfGridsToPrint;
        private short? _numberOfCompetitorResultsToPrint;
        private bool _expectAllInGroup;
        private Session _existingSession;
        /// <summary>
        /// Stays null until WithGroup or WithGroups is called. Build changes the session's groups
        /// only when this field or _groupFilter is set.
        /// </summary>
        private List<CompetitorGroup> _groups;
        private List<CompetitorGroup> _groupFilter;
        private IEnumerable<PointsSchemeBase> _heatPoints;
        private bool _splitHeatPoints;
        private IEnumerable<PointsSchemeBase> _champPoints;
        private bool _splitChampPoints;
        private bool _gridChanged;
        private short? _champRound;
        private bool _splitGridByClass;
        private bool _splitGridBySubClass;
        private bool? _publishLiveResults;
        private short? _numberOfQualifiers;
        private GridTiebreakBase _tiebreak;
        private GridTypeBase _gridType;
        private Session _repechage;
        private short _numberToPromote;
        private Track _track;
        private DateTime? _startTime;
        /// <summary>
        /// Slots 0 to 2 hold result tiebreaks 1 to 3. An empty slot leaves that tiebreak on the
        /// session unchanged.
        /// </summary>
        private readonly GridTiebreakBase[] _resultTiebreaks = new GridTiebreakBase[3];
        private ChampionshipSessionType? _champSessionType;
        private bool _hideUnknownTxp;
        private bool _separateResultsByClass;
        private int? _numberOfLapsToCountForAverageLapTime;
        private bool _autoAssignTx;
        /// <summary>
        /// The three reverse flags are set together, so Build writes all three or none.
        /// </summary>
        private (bool Dnf, bool Dns, bool Dsq)? _reverseSettings;
        private int? _reverseTopSetting;
        private (int Nth, int Offset)? _competitorFilter;
        private GridOption? _gridOption;
        private short? _skipFirst;
        private IEnumerable<string> _qualifyingGroups;

        public SessionBuilder()
        {
        }

        /// <summary>
        /// The key the built session is found by when grids are built again.
        /// </summary>
        public string GridKey { get; private set; }

        /// <summary>
        /// The order classes are put on a split grid, by class code.
        /// </summary>
        public List<string> GridClassOrder { get; set; } = new List<string>();

        public SessionBuilder WithNumber(int number)
        {
            // Used only when Build creates a new session. An existing session keeps its number.
            _number = number;
            return this;
        }

        public SessionBuilder WithName(string name)
        {
            _name = name;
            return this;
        }

        /// <summary>
        /// Builds the key from a prefix and number, then the group part: "h2_JUN_SEN".
        /// </summary>
        public SessionBuilder WithGridKey(string prefix, int number, string suffix)
        {
            // For example, prefix "h", number 2 and suffix "JUN_SEN" give "h2_JUN_SEN". A blank
            // suffix gives just "h2", with no trailing underscore.
            GridKey = string.IsNullOrWhiteSpace(suffix) ? $"{prefix}{number}" : $"{prefix}{number}_{suffix}";
            return this;
        }

        public SessionBuilder WithGridKey(string prefix, int number, IEnumerable<string> suffixes)
        {
            // The suffixes are sorted before they are joined, so the same groups give the same key
            // in any order. For example, "SEN" and "JUN" give "JUN_SEN".
            return WithGridKey(prefix, number, string.Join("_", suffixes.OrderBy(x => x)));
        }

        /// <summary>
        /// A key given in full ("h1"), followed by the group part when there is one.
        /// </summary>
        public SessionBuilder WithGridKey(string key, IEnumerable<string> suffixes = null)
        {
            // A null list of suffixes counts as empty, and the key is then used as it stands.
            var suffix = string.Join("_", (suffixes ?? Enumerable.Empty<string>()).OrderBy(x => x));
            GridKey = string.IsNullOrWhiteSpace(suffix) ? key : $"{key}_{suffix}";
            return this;
        }

        public SessionBuilder WithTrack(Track track)
        {
            _track = track;
            return this;
        }

        public SessionBuilder WithStartTime(DateTime? startTime)
        {
            _startTime = startTime;
            return this;
        }

        public SessionBuilder WithResultTiebreak1(GridTiebreakBase tiebreak)
        {
            // The three methods fill fixed slots, so calling one twice keeps only the later
            // tiebreak.
            _resultTiebreaks[0] = tiebreak;
            return this;
        }

        public SessionBuilder WithResultTiebreak2(GridTiebreakBase tiebreak)
        {
            _resultTiebreaks[1] = tiebreak;
            return this;
        }

        public SessionBuilder WithResultTiebreak3(GridTiebreakBase tiebreak)
        {
            _resultTiebreaks[2] = tiebreak;
            return this;
        }

        public SessionBuilder WithChampSessionTypeId(int champSessionTypeId)
        {
            // The id is cast straight to the enum, with no lookup.
            _champSessionType = (ChampionshipSessionType)champSessionTypeId;
            return this;
        }

        public SessionBuilder WithHideUnknownTxp()
        {
            _hideUnknownTxp = true;
            return this;
        }

        public SessionBuilder WithSeparateResultsByClass()
        {
            _separateResultsByClass = true;
            return this;
        }

        public SessionBuilder WithNumberOfLapsToCountForAverageLapTime(int numberOfLaps)
        {
            _numberOfLapsToCountForAverageLapTime = numberOfLaps;
            return this;
        }

        public SessionBuilder AutoAssignTx()
        {
            _autoAssignTx = true;
            return this;
        }

        /// <summary>
        /// Whether non-finishers, non-starters and disqualified drivers are included when the top
        /// of the grid is reversed.
        /// </summary>
        public SessionBuilder WithReverseSettings(bool reverseDnf, bool reverseDns, bool reverseDsq)
        {
            // Build copies these onto the session's IncludeDnf/Dns/DsqInReverseGrids.
            _reverseSettings = (reverseDnf, reverseDns, reverseDsq);
            return this;
        }

        public SessionBuilder WithReverseTop(int reverseTop)
        {
            _reverseTopSetting = reverseTop;
            return this;
        }

        /// <summary>
        /// Takes every nth qualifier, starting after the offset.
        /// </summary>
        public SessionBuilder WithCompetitorFilter(int everyNthDriver, int offset)
        {
            // Build stores these as SelectEveryNthDriver and SelectOffset.
            _competitorFilter = (everyNthDriver, offset);
            return this;
        }

        public SessionBuilder WithGridOption(GridOption gridOption)
        {
            _gridOption = gridOption;
            return this;
        }

        public SessionBuilder WithHeats(IEnumerable<Session> heats)
        {
            _heats.AddRange(heats);
            return this;
        }

        public SessionBuilder WithSkipFirst(short numberToSkip)
        {
            _skipFirst = numberToSkip;
            return this;
        }

        /// <summary>
        /// Only these groups of the qualifying merges count for the grid.
        /// </summary>
        public SessionBuilder WithQualifyingGroups(IEnumerable<string> groups)
        {
            _qualifyingGroups = groups;
            return this;
        }

        public SessionBuilder WithGroup(CompetitorGroup group)
        {
            // Adds to any groups already given. WithGroups, by contrast, replaces them, so calling
            // WithGroups after WithGroup drops the earlier groups.
            _groups ??= new List<CompetitorGroup>();
            _groups.Add(group);
            return this;
        }

        public SessionBuilder WithHeatPoints(PointsSchemeBase pointsScheme, bool splitByClass)
        {
            // Wraps the single scheme in an array. A null scheme is later skipped by SetPoints, so
            // the heat schemes of that type are removed and none are added.
            return WithHeatPoints(new[] { pointsScheme }, splitByClass);
        }

        public SessionBuilder WithChampPoints(PointsSchemeBase pointsScheme, bool splitByClass)
        {
            return WithChampPoints(new[] { pointsScheme }, splitByClass);
        }

        public SessionBuilder WithType(SessionTypeBase sessionType)
        {
            _sessionType = sessionType;
            return this;
        }

        public SessionBuilder WithDuration(SessionDuration duration)
        {
            _duration = duration;
            return this;
        }

        public SessionBuilder NumberOfResultsToPrint(short number)
        {
            _numberOfResultsToPrint = number;
            return this;
        }

        public SessionBuilder NumberOfGridsToPrint(short number)
        {
            _numberOfGridsToPrint = number;
            return this;
        }

        public SessionBuilder NumberOfCompetitorResultsToPrint(short number)
        {
            _numberOfCompetitorResultsToPrint = number;
            return this;
        }

        /// <summary>
        /// Every racing competitor of the session's groups is expected on the grid.
        /// </summary>
        public SessionBuilder ExpectAllInGroup()
        {
            _expectAllInGroup = true;
            return this;
        }

        /// <summary>
        /// Build updates this session instead of adding a new one; null leaves a new one.
        /// </summary>
        public SessionBuilder WithExistingSession(Session session)
        {
            // Build checks this field to decide between updating and creating. It also controls
            // whether the number is applied, whether old entrants are removed, and whether the
            // session is added to the event.
            _existingSession = session;
            return this;
        }

        /// <summary>
        /// Puts the competitor on the grid at gridPosition, with the team's drivers when given.
        /// </summary>
        public SessionBuilder WithCompetitor(int gridPosition, EventCompetitor competitor, IEnumerable<string> teamDrivers = null)
        {
            // A competitor given twice is stored twice. Build then calls AddCompetitor for each
            // entry.
            _competitors.Add((gridPosition, competitor, teamDrivers));
            return this;
        }

        public SessionBuilder WithGroups(IEnumerable<CompetitorGroup> groups)
        {
            _groups = groups.ToList();
            return this;
        }

        /// <summary>
        /// Limits the session to these groups of its qualifying sessions.
        /// </summary>
        public SessionBuilder WithGroupFilter(IEnumerable<CompetitorGroup> groups)
        {
            // With heats this filter goes to RefreshQualifyingSessions. Without heats it becomes
            // the session's groups, applied after any WithGroup or WithGroups call.
            _groupFilter = groups.ToList();
            return this;
        }

        public SessionBuilder WithHeatPoints(IEnumerable<PointsSchemeBase> pointsSchemes, bool splitByClass)
        {
            // The split flag is written only when schemes are given. Passing a null list therefore
            // leaves both the schemes and the split setting on the session as they are.
            _heatPoints = pointsSchemes;
            _splitHeatPoints = splitByClass;
            return this;
        }

        public SessionBuilder WithChampPoints(IEnumerable<PointsSchemeBase> pointsSchemes, bool splitByClass)
        {
            _champPoints = pointsSchemes;
            _splitChampPoints = splitByClass;
            return this;
        }

        /// <summary>
        /// Marks the grid as generated now.
        /// </summary>
        public SessionBuilder SetGridChanged()
        {
            // Build stamps GridLastGenerated with the local time only when this has been called.
            _gridChanged = true;
            return this;
        }

        public SessionBuilder WithChampRound(short champRound)
        {
            _champRound = champRound;
            return this;
        }

        public SessionBuilder SplitGridByClass()
        {
            _splitGridByClass = true;
            return this;
        }

        public SessionBuilder SplitGridBySubClass()
        {
            _splitGridBySubClass = true;
            return this;
        }

        public SessionBuilder WithPublishLiveResults(bool publishLiveResults)
        {
            _publishLiveResults = publishLiveResults;
            return this;
        }

        /// <summary>
        /// How many qualify for the session automatically from its qualifying sessions.
        /// </summary>
        public SessionBuilder WithNumberOfQualifiers(short numberOfQualifiers)
        {
            _numberOfQualifiers = numberOfQualifiers;
            return this;
        }

        public SessionBuilder WithTiebreak(GridTiebreakBase tiebreak)
        {
            _tiebreak = tiebreak;
            return this;
        }

        public SessionBuilder WithGridType(GridTypeBase gridType)
        {
            _gridType = gridType;
            return this;
        }

        /// <summary>
        /// The grid comes from this merge's result.
        /// </summary>
        public SessionBuilder WithMerge(Merge merge)
        {
            _merges.Add(merge);
            return this;
        }

        /// <summary>
        /// The best numberToPromote of the repechage session join this session's grid.
        /// </summary>
        public SessionBuilder WithRepechage(Session repechage, short numberToPromote)
        {
            _repechage = repechage;
            // The two values are written together in Build: the repechage session, and
            // NumberToQualify set to numberToPromote.
            _numberToPromote = numberToPromote;
            return this;
        }

        /// <summary>
        /// A heat that qualifies for this session.
        /// </summary>
        public SessionBuilder WithHeat(Session heat)
        {
            _heats.Add(heat);
            return this;
        }

        public Session Build(Event evt)
        {
            // Without an existing session a new one is made here. It is not yet part of the event:
            // that happens at the end of Build, once every setting is on it.
            var session = _existingSession ?? new Session();
            var isNew = _existingSession == null;

            // Each line below writes a setting only if it was given. Bool settings can only be
            // switched on here, never off.
            if (isNew && _number.HasValue) session.Number = _number.Value;
            if (_name != null) session.Name = _name;
            if (GridKey != null) session.GridKey = GridKey;
            if (_sessionType != null) session.SessionType = _sessionType;
            if (_duration != null) session.Duration = _duration;
            if (_numberOfResultsToPrint.HasValue) session.NumResultsToPrint = _numberOfResultsToPrint.Value;
            if (_numberOfGridsToPrint.HasValue) session.NumGridsToPrint = _numberOfGridsToPrint.Value;
            if (_numberOfCompetitorResultsToPrint.HasValue) session.NumCompetitorResultsToPrint = _numberOfCompetitorResultsToPrint.Value;
            if (_expectAllInGroup) session.ExpectAllInGroups = true;
            if (_champRound.HasValue) session.ChampRound = _champRound;
            if (_splitGridByClass) session.SplitGridByClass = true;
            if (_splitGridBySubClass) session.SplitGridBySubClass = true;
            if (_publishLiveResults.HasValue) session.PublishLiveResults = _publishLiveResults.Value;
            if (_numberOfQualifiers.HasValue) session.AutomaticQualifiers = _numberOfQualifiers;
            if (_tiebreak != null) session.GridTiebreak = _tiebreak;
            if (_gridType != null) session.GridType = _gridType;

            if (_track != null) session.Track = _track;
            if (_startTime.HasValue) session.ScheduledStartTime = _startTime;
            if (_resultTiebreaks[0] != null) session.ResultTiebreak1 = _resultTiebreaks[0];
            if (_resultTiebreaks[1] != null) session.ResultTiebreak2 = _resultTiebreaks[1];
            if (_resultTiebreaks[2] != null) session.ResultTiebreak3 = _resultTiebreaks[2];
            if (_champSessionType.HasValue) session.ChampionshipSessionType = _champSessionType.Value;
            if (_hideUnknownTxp) session.HideUnknownTxpOnResult = true;
            if (_separateResultsByClass) session.SeparateResultByClass = true;
            if (_numberOfLapsToCountForAverageLapTime.HasValue) session.NumberOfLapsToCountForAverageLapTime = _numberOfLapsToCountForAverageLapTime;
            if (_autoAssignTx) session.AutoAssignTx = true;
            if (_reverseTopSetting.HasValue) session.ReverseTop = _reverseTopSetting.Value;
            if (_gridOption.HasValue) session.GridOption = _gridOption.Value;
            if (_skipFirst.HasValue) session.NumberToSkip = _skipFirst.Value;
            if (_qualifyingGroups != null) session.MergeQualifyingGroups = _qualifyingGroups;
            // The class order is copied, so later changes to the builder's list don't reach the
            // session.
            if (GridClassOrder.Count > 0) session.GridClassOrder = GridClassOrder.ToList();

            if (_reverseSettings.HasValue)
            {
                session.IncludeDnfInReverseGrids = _reverseSettings.Value.Dnf;
                session.IncludeDnsInReverseGrids = _reverseSettings.Value.Dns;
                session.IncludeDsqInReverseGrids = _reverseSettings.Value.Dsq;
            }

            if (_competitorFilter.HasValue)
            {
                session.SelectEveryNthDriver = _competitorFilter.Value.Nth;
                session.SelectOffset = _competitorFilter.Value.Offset;
            }

            if (_repechage != null)
            {
                session.Repechage = _repechage;
                session.NumberToQualify = _numberToPromote;
            }

            // Heat and championship schemes are each replaced only when they were given. The split
            // flags follow the same rule.
            SetPoints(session, PointSchemeType.Heat, _heatPoints);
            if (_heatPoints != null) session.SplitGridPointsByClass = _splitHeatPoints;
            SetPoints(session, PointSchemeType.Champ, _champPoints);
            if (_champPoints != null) session.SplitPointsByClass = _splitChampPoints;

            if (_groups != null)
            {
                session.SetGroups(_groups);
            }

            // Qualifying heats are refreshed with the group filter, or with an empty filter when
            // none was given.
            if (_heats.Count > 0)
            {
                session.RefreshQualifyingSessions(_heats, _groupFilter ?? new List<CompetitorGroup>());
            }
            else if (_groupFilter != null)
            {
                session.SetGroups(_groupFilter);
            }

            foreach (var merge in _merges)
            {
                // Each merge the grid comes from is added as a qualifying source.
                session.AddQualifyingMerge(merge);
            }

            // A new session has no entrants to remove. The removal runs only when some competitors
            // were given, so an empty list leaves an existing grid as it stands.
            if (!isNew && _competitors.Count > 0)
            {
                // A rebuilt grid replaces the session's one, as CreateSessions does for existing
                // sessions: entrants no longer on it are removed, the others take the places given.
                foreach (var rc in session.ActiveRaceCompetitors.Where(rc => _competitors.All(c => c.Competitor.Id != rc.EventCompetitorId)).ToList())
                {
                    // Only active entrants whose event competitor id is not in the wanted list are
                    // removed. For example, with wanted ids 4 and 7, an active entrant with id 9
                    // is removed and entrants 4 and 7 stay.
                    session.RemoveCompetitor(rc);
                }
            }

            foreach (var (position, competitor, teamDrivers) in _competitors)
            {
                // Every entry is added with empty qualification text and breakdown. The grid
                // position is cast from int to short.
                session.AddCompetitor(competitor, (short)position, string.Empty, Enumerable.Empty<string>(), teamDrivers ?? Enumerable.Empty<string>());
            }

            if (!isNew)
            {
                // On an existing session, grid positions are set again by matching entrants
                // directly. This way a competitor already on the grid moves to the place given,
                // whatever AddCompetitor did with it.
                foreach (var (position, competitor, _) in _competitors)
                {
                    // The match is by the same object, or by id when the id is positive, so
                    // unsaved competitors with id 0 are matched only by reference. Removed entries
                    // are skipped.
                    var entrant = session.RaceCompetitors.FirstOrDefault(rc => !rc.Removed && (rc.EventCompetitor == competitor || competitor.Id > 0 && rc.EventCompetitorId == competitor.Id));
                    if (entrant != null)
                    {
                        entrant.GridPosition = (short)position;
                    }
                }
            }

            if (_gridChanged)
            {
                // Local time, taken at the moment Build runs.
                session.GridLastGenerated = DateTime.Now;
            }

            if (isNew)
            {
                // Only a new session is added to the event, and only after all its settings and
                // its grid are in place. An existing session already belongs to its event.
                evt.AddSession(session);
            }

            return session;
        }

        private static void SetPoints(Session session, PointSchemeType type, IEnumerable<PointsSchemeBase> schemes)
        {
            // A null list means the caller gave no schemes of this type. The session's schemes of
            // that type are then left untouched.
            if (schemes == null)
            {
                return;
            }

            // The matching schemes are copied to a list first, because removing them while
            // iterating the live collection would break the enumeration.
            foreach (var existing in session.PointSchemes.Where(p => p.PointSchemeType == type).ToList())
            {
                session.PointSchemes.Remove(existing);
            }

            // Null schemes are skipped. A given list of only nulls therefore clears every scheme
            // of this type and adds none.
            foreach (var scheme in schemes.Where(s => s != null))
            {
                session.PointSchemes.Add(new SessionPointScheme { PointScheme = scheme, PointSchemeType = type });
            }
        }
    }
}
