using System;
using System.Collections.Generic;
using System.Linq;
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
        private readonly List<(int Position, EventCompetitor Competitor)> _competitors = new List<(int, EventCompetitor)>();
        private readonly List<Session> _heats = new List<Session>();
        private readonly List<Merge> _merges = new List<Merge>();
        private int? _number;
        private string _name;
        private SessionTypeBase _sessionType;
        private SessionDuration _duration;
        private short? _numberOfResultsToPrint;
        private short? _numberOfGridsToPrint;
        private short? _numberOfCompetitorResultsToPrint;
        private bool _expectAllInGroup;
        private Session _existingSession;
        private List<CompetitorGroup> _groups;
        private List<CompetitorGroup> _groupFilter;
        private IEnumerable<PointsSchemeBase> _heatPoints;
        private bool _splitHeatPoints;
        private IEnumerable<PointsSchemeBase> _champPoints;
        private bool _splitChampPoints;
        private bool _gridChanged;
        private short? _champRound;
        private bool _splitGridByClass;
        private short? _numberOfQualifiers;
        private GridTiebreakBase _tiebreak;
        private GridTypeBase _gridType;
        private Session _repechage;
        private short _numberToPromote;

        public SessionBuilder()
        {
        }

        /// <summary>
        /// The key the built session is found by when grids are built again.
        /// </summary>
        public string GridKey { get; private set; }

        public SessionBuilder WithNumber(int number)
        {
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
            GridKey = string.IsNullOrWhiteSpace(suffix) ? $"{prefix}{number}" : $"{prefix}{number}_{suffix}";
            return this;
        }

        public SessionBuilder WithGridKey(string prefix, int number, IEnumerable<string> suffixes)
        {
            return WithGridKey(prefix, number, string.Join("_", suffixes.OrderBy(x => x)));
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
            _existingSession = session;
            return this;
        }

        public SessionBuilder WithCompetitor(int gridPosition, EventCompetitor competitor)
        {
            _competitors.Add((gridPosition, competitor));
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
            _groupFilter = groups.ToList();
            return this;
        }

        public SessionBuilder WithHeatPoints(IEnumerable<PointsSchemeBase> pointsSchemes, bool splitByClass)
        {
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
            var session = _existingSession ?? new Session();
            var isNew = _existingSession == null;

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
            if (_numberOfQualifiers.HasValue) session.AutomaticQualifiers = _numberOfQualifiers;
            if (_tiebreak != null) session.GridTiebreak = _tiebreak;
            if (_gridType != null) session.GridType = _gridType;

            if (_repechage != null)
            {
                session.Repechage = _repechage;
                session.NumberToQualify = _numberToPromote;
            }

            SetPoints(session, PointSchemeType.Heat, _heatPoints);
            if (_heatPoints != null) session.SplitGridPointsByClass = _splitHeatPoints;
            SetPoints(session, PointSchemeType.Champ, _champPoints);
            if (_champPoints != null) session.SplitPointsByClass = _splitChampPoints;

            if (_groups != null)
            {
                session.SetGroups(_groups);
            }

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
                session.AddQualifyingMerge(merge);
            }

            foreach (var (position, competitor) in _competitors)
            {
                session.AddCompetitor(competitor, (short)position, string.Empty, Enumerable.Empty<string>(), Enumerable.Empty<string>());
            }

            if (_gridChanged)
            {
                session.GridLastGenerated = DateTime.Now;
            }

            if (isNew)
            {
                evt.AddSession(session);
            }

            return session;
        }

        private static void SetPoints(Session session, PointSchemeType type, IEnumerable<PointsSchemeBase> schemes)
        {
            if (schemes == null)
            {
                return;
            }

            foreach (var existing in session.PointSchemes.Where(p => p.PointSchemeType == type).ToList())
            {
                session.PointSchemes.Remove(existing);
            }

            foreach (var scheme in schemes.Where(s => s != null))
            {
                session.PointSchemes.Add(new SessionPointScheme { PointScheme = scheme, PointSchemeType = type });
            }
        }
    }
}
