/*
 * Assembles the ordered session list for one competitor group: optional practice, a set number of
 * heats, then optional C, B and A finals. The chainable With methods only store values in fields,
 * so every setting must be made before Build reads them. Build appends practice first, then heats,
 * and hands the built heat sessions to the finals, which each take every heat and the groups those
 * heats hold. Each session is wrapped with a round number and the group sequence. Practice uses
 * round 1, heat i uses round i + 2, and the C, B and A finals follow the last heat round, at round
 * 8, 9 and 10 at the earliest.
 */
using ObriNo.Core.Comparers;
using ObriNo.Core.Model;
using ObriNoService.Builders;
using ObriNoService.Contracts.Dto.Import;
using RaceManagement.Core.Builders;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.Model.Tiebreaks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriNoService.Command.Templates
{
    public class HeatsBuilder
    {
        /// <summary>
        /// When left null, Build creates no practice sessions.
        /// </summary>
        private SessionDuration _practiceDuration;
        private ClassGroupPracticeType _practiceType;
        private SessionTypeBase _practiceSessionType;
        private string _groupName;
        private int _groupSequence;
        private GroupTypeInfo _groupType;
        private IReadOnlyCollection<CompetitorGroup> _groups;
        private Track _track;
        private IList<PointsSchemeBase> _heatGridPoints;
        private bool _splitHeatGridPointsByClass;
        private IList<PointsSchemeBase> _heatChampPoints;
        private bool _splitHeatChampPointsByClass;
        private SessionDuration _heatsDuration;
        private SessionTypeBase _heatsSessionType;
        private int _numberOfHeats;
        /// <summary>
        /// Null means no championship round is set on any heat or final.
        /// </summary>
        private short? _champRound;
        /// <summary>
        /// When left null, Build creates no finals at all.
        /// </summary>
        private GridTypeBase _finalsGridType;
        private SessionDuration _aFinalDuration;
        private SessionDuration _bFinalDuration;
        private SessionDuration _cFinalDuration;
        private SessionTypeBase _finalsSessionType;
        private GridTiebreakBase _finalsTiebreak;
        private IList<PointsSchemeBase> _finalsChampPoints;
        private bool _splitFinalsChampPointsByClass;
        /// <summary>
        /// A B final is built only when _numberOfCompetitors is strictly greater than this value.
        /// With a threshold of 30, 31 competitors give a B final and 30 do not.
        /// </summary>
        private int _bFinalthreshold;
        private IList<PointsSchemeBase> _bFinalChampPoints;
        private int _aFinalAutoQualifiers;
        private int _numberToPromoteFromB;
        /// <summary>
        /// A value of zero or less turns off the C final, whatever the competitor count.
        /// </summary>
        private int _cFinalthreshold;
        private IList<PointsSchemeBase> _cFinalChampPoints;
        private int _bFinalAutoQualifiers;
        private int _numberToPromoteFromC;
        private int _numberOfCompetitors;
        /// <summary>
        /// Takes a 1-based heat number and returns that heat's start positions, competitors and
        /// keys. When it is null or returns an empty collection, the heat is filled from whole
        /// groups instead.
        /// </summary>
        private Func<int, IReadOnlyCollection<(short startPosition, EventCompetitor competitor, string[] keys)>> _heatCompetitors;

        /// <summary>
        /// Set only by WithAutoPrintResults; heats and finals then ask for one printed result,
        /// otherwise zero.
        /// </summary>
        private bool _autoPrintResults;

        /// <summary>
        /// A type of SingleSession gives one practice for all groups; any other type gives separate
        /// EVEN and ODD practices.
        /// </summary>
        public HeatsBuilder WithPractice(SessionDuration dur, ClassGroupPracticeType type, SessionTypeBase sessionType)
        {
            _practiceDuration = dur;
            _practiceType = type;
            _practiceSessionType = sessionType;

            return this;
        }

        /// <summary>
        /// A numberOfHeats of zero or less produces no heats, which also leaves the finals with no
        /// heats to draw from.
        /// </summary>
        public HeatsBuilder WithHeats(SessionDuration dur, SessionTypeBase sessionType, int numberOfHeats,
            IList<PointsSchemeBase> gridPoints, bool splitGridPointsByClass,
            IList<PointsSchemeBase> champPoints, bool splitChampPointsByClass)
        {
            _heatsDuration = dur;
            _heatsSessionType = sessionType;
            _numberOfHeats = numberOfHeats;
            _heatGridPoints = gridPoints;
            _splitHeatGridPointsByClass = splitGridPointsByClass;
            _heatChampPoints = champPoints;
            _splitHeatChampPointsByClass = splitChampPointsByClass;
            return this;
        }

        /// <summary>
        /// A null aFinalDur stops all finals. A null bFinalDur stops the B final and, because the C
        /// final is nested inside it, the C final as well.
        /// </summary>
        public HeatsBuilder WithFinals(GridTypeBase finalsGridType,
            SessionDuration aFinalDur, SessionTypeBase sessionType, GridTiebreakBase tiebreak,
            IList<PointsSchemeBase> champPoints, bool splitChampPointsByClass,
            int bFinalThreshold, IList<PointsSchemeBase> bFinalChampPoints, int aFinalAutoQualifiers, int numberToPromoteFromB, SessionDuration bFinalDur,
            int cFinalThreshold, IList<PointsSchemeBase> cFinalChampPoints, int bFinalAutoQualifiers, int numberToPromoteFromC, SessionDuration cFinalDur)
        {
            _finalsGridType = finalsGridType;
            _aFinalDuration = aFinalDur;
            _bFinalDuration = bFinalDur;
            _cFinalDuration = cFinalDur;
            _finalsSessionType = sessionType;
            _finalsTiebreak = tiebreak;
            _finalsChampPoints = champPoints;
            _splitFinalsChampPointsByClass = splitChampPointsByClass;
            _bFinalthreshold = bFinalThreshold;
            _bFinalChampPoints = bFinalChampPoints;
            _aFinalAutoQualifiers = aFinalAutoQualifiers;
            _numberToPromoteFromB = numberToPromoteFromB;
            _cFinalthreshold = cFinalThreshold;
            _cFinalChampPoints = cFinalChampPoints;
            _bFinalAutoQualifiers = bFinalAutoQualifiers;
            _numberToPromoteFromC = numberToPromoteFromC;

            return this;
        }

        public HeatsBuilder WithChampRound(short roundNumber)
        {
            _champRound = roundNumber;
            return this;
        }

        /// <summary>
        /// Build reads these groups for every practice, heat and final it creates, so this must be
        /// called before Build.
        /// </summary>
        public HeatsBuilder WithGroups(IReadOnlyCollection<CompetitorGroup> groups, string name, int sequence, GroupTypeInfo type)
        {
            _groups = groups;
            _groupName = name;
            _groupSequence = sequence;
            _groupType = type;

            return this;
        }

        /// <summary>
        /// The count is checked against the B and C thresholds; the function supplies explicit heat
        /// grids.
        /// </summary>
        public HeatsBuilder WithGridCompetitors(int numberOfCompetitors, Func<int, IReadOnlyCollection<(short startPosition, EventCompetitor competitor, string[] keys)>> heatCompetitors)
        {
            _numberOfCompetitors = numberOfCompetitors;
            _heatCompetitors = heatCompetitors;
            return this;
        }

        /// <summary>
        /// The track is applied to a session only when its Id differs from the event's own track.
        /// </summary>
        public HeatsBuilder WithTrack(Track track)
        {
            _track = track;
            return this;
        }

        public HeatsBuilder WithAutoPrintResults()
        {
            _autoPrintResults = true;
            return this;
        }
        /// <summary>
        /// Heats must be built before finals, because CreateFinals reads both the returned heat
        /// sessions and the heat rounds already in the list.
        /// </summary>
        public List<TemplatedSessionBuilder.TemplatedSession> Build(Event evt)
        {
            var toRet = new List<TemplatedSessionBuilder.TemplatedSession>();

            if (_practiceDuration != null)
                CreatePracticeSessions(evt, toRet);

            var heatSessions = CreateHeats(evt, toRet);

            if (_finalsGridType != null)
                CreateFinals(evt, toRet, heatSessions);

            return toRet;
        }

        private void CreatePracticeSessions(Event evt, List<TemplatedSessionBuilder.TemplatedSession> sessions)
        {
            // All groups share one grid. Positions are numbered one after another in group order,
            // and each group is attached so the session can expect every member.
            if (_practiceType == ClassGroupPracticeType.SingleSession)
            {
                var sessionBuilder = new SessionBuilder()
                    .WithName($"{_groupName} practice")
                    .WithGridKey("p", 1, _groups.Select(g => g.GenerateGridKey()))
                    .WithType(_practiceSessionType)
                    .WithDuration(_practiceDuration)
                    .ExpectAllInGroup();

                if (_track != null && _track.Id != evt.Track.Id)
                    sessionBuilder.WithTrack(_track);

                // The counter runs across groups, so positions never collide. Groups of 3 and 2
                // give positions 0 to 4.
                var i = 0;
                foreach (var grp in _groups)
                {
                    sessionBuilder.WithGroup(grp);
                    foreach (var c in evt.GetGroupCompetitors(grp))
                        sessionBuilder.WithCompetitor(i++, c);
                }

                sessions.Add(new TemplatedSessionBuilder.TemplatedSession(1, 1, sessionBuilder.Build(evt), _groupSequence));
            }
            else
            {
                // z = 0 builds the EVEN session and z = 1 the ODD one. Both stay in round 1 and
                // are told apart by grid key index and second index z + 1.
                for (int z = 0; z <= 1; z++)
                {
                    var sessionBuilder = new SessionBuilder()
                        .WithName($"{_groupName} {(z % 2 == 0 ? "EVEN" : "ODD")} practice")
                        .WithGridKey("p", z + 1, _groups.Select(g => g.GenerateGridKey()))
                        .WithType(_practiceSessionType)
                        .WithDuration(_practiceDuration);

                    if (_track != null && _track.Id != evt.Track.Id)
                        sessionBuilder.WithTrack(_track);

                    var i = 0;
                    var numberComparer = new NumberComparer();
                    // Within each group, the even or odd competitors are sorted by Number using
                    // NumberComparer, then joined in group order. Unlike the single session, no
                    // groups are attached here.
                    foreach (var c in _groups.Select(grp => z % 2 == 0 ? evt.GetEvenCompetitors(grp) : evt.GetOddCompetitors(grp))
                        .SelectMany(competitors => competitors.OrderBy(x => x.Number, numberComparer)))
                        sessionBuilder.WithCompetitor(i++, c);

                    sessions.Add(new TemplatedSessionBuilder.TemplatedSession(1, z + 1, sessionBuilder.Build(evt), _groupSequence));
                }
            }
        }

        /// <summary>
        /// Builds heats 1 to _numberOfHeats and returns them in order so CreateFinals can link each
        /// final to them.
        /// </summary>
        private List<Session> CreateHeats(Event evt, List<TemplatedSessionBuilder.TemplatedSession> sessions)
        {
            var heats = new List<Session>();
            for (var i = 1; i <= _numberOfHeats; i++)
            {
                var heatName = $"{_groupName} Heat {i}";
                // The heat grid points and championship points are passed on with their
                // split-by-class flags, and results print only when auto printing is on.
                var sessionBuilder = new SessionBuilder()
                    .WithName(heatName)
                    .WithGridKey("h", i, _groups.Select(g => g.GenerateGridKey()))
                    .WithType(_heatsSessionType)
                    .WithDuration(_heatsDuration)
                    .NumberOfResultsToPrint((short)(_autoPrintResults ? 1 : 0))
                    .WithHeatPoints(_heatGridPoints, _splitHeatGridPointsByClass)
                    .WithChampPoints(_heatChampPoints, _splitHeatChampPointsByClass);

                if (_track != null && _track.Id != evt.Track.Id)
                    sessionBuilder.WithTrack(_track);

                if (_champRound != null)
                    sessionBuilder.WithChampRound(_champRound.Value);

                // The grid is split by class only when there are several groups and they are class
                // groups; the finals use the same check.
                if (_groups.Count > 1 && _groupType == GroupTypeInfo.Class)
                    sessionBuilder.SplitGridByClass();

                // Explicit competitors from the callback take priority, and whole groups are used
                // only when there are none.
                var competitors = _heatCompetitors != null
                    ? _heatCompetitors(i)
                    : Array.Empty<(short startPosition, EventCompetitor competitor, string[] keys)>();

                if (competitors.Count > 0)
                {
                    foreach (var (startPosition, competitor, keys) in competitors)
                        sessionBuilder.WithCompetitor(startPosition, competitor, keys);
                }
                else
                {
                    sessionBuilder.WithGroups(_groups);
                }

                var heatSession = sessionBuilder.Build(evt);
                heats.Add(heatSession);
                // Heat i is placed in round i + 2, so heat 1 lands in round 3, after the practice
                // round 1.
                sessions.Add(new TemplatedSessionBuilder.TemplatedSession(i + 2, 1, heatSession, _groupSequence));
            }

            return heats;
        }

        /// <summary>
        /// Builds C, then B, then A, so each lower final exists before the next one up takes it as
        /// its repechage source.
        /// </summary>
        private void CreateFinals(Event evt, List<TemplatedSessionBuilder.TemplatedSession> sessions, List<Session> heats)
        {
            if (_aFinalDuration == null)
                return;

            // Takes the highest round among sessions whose type Id is Heat, or 0 if there are
            // none. Four heats occupy rounds 3 to 6, so this gives 6.
            var lastHeatRound = sessions.Where(s => s.Session.SessionType.Id == SessionTypeEnum.Heat)
                .OrderByDescending(s => s.Round)
                .Select(s => s.Round)
                .FirstOrDefault();

            Session cFinal = null;
            Session bFinal = null;

            // The C final check sits inside this one, so a C final can only exist alongside a B
            // final.
            if (_numberOfCompetitors > _bFinalthreshold && _bFinalDuration != null)
            {
                if (_cFinalthreshold > 0 && _numberOfCompetitors > _cFinalthreshold && _cFinalDuration != null)
                {
                    // The grid key is built from the distinct groups across all heats. The
                    // qualifier count is fixed at 50 rather than taken from the settings.
                    var cBuilder = new SessionBuilder()
                        .WithName($"{_groupName} C Final")
                        .WithGridKey("c", 1, heats.SelectMany(h => h.Groups).Distinct().Select(g => g.GenerateGridKey()))
                        .WithType(_finalsSessionType)
                        .WithDuration(_cFinalDuration)
                        .WithNumberOfQualifiers(50)
                        .WithChampPoints(_cFinalChampPoints, _splitFinalsChampPointsByClass)
                        .WithTiebreak(_finalsTiebreak)
                        .NumberOfResultsToPrint((short)(_autoPrintResults ? 1 : 0))
                        .WithGridType(_finalsGridType);

                    if (_track != null && _track.Id != evt.Track.Id)
                        cBuilder.WithTrack(_track);

                    if (_groups.Count > 1 && _groupType == GroupTypeInfo.Class)
                        cBuilder.SplitGridByClass();

                    if (_champRound != null)
                        cBuilder.WithChampRound(_champRound.Value);

                    foreach (var h in heats) cBuilder.WithHeat(h);

                    cFinal = cBuilder.Build(evt);
                    // With a last heat round of 6, the C final goes to round max(8, 7) = 8. With 7
                    // heats (last round 9) it moves to round 10.
                    sessions.Add(new TemplatedSessionBuilder.TemplatedSession(Math.Max(8, lastHeatRound + 1), 1, cFinal, _groupSequence));
                }

                var bBuilder = new SessionBuilder()
                    .WithName($"{_groupName} B Final")
                    .WithGridKey("b", 1, heats.SelectMany(h => h.Groups).Distinct().Select(g => g.GenerateGridKey()))
                    .WithType(_finalsSessionType)
                    .WithDuration(_bFinalDuration)
                    .WithNumberOfQualifiers((short)_bFinalAutoQualifiers)
                    .WithChampPoints(_bFinalChampPoints, _splitFinalsChampPointsByClass)
                    .WithTiebreak(_finalsTiebreak)
                    .NumberOfResultsToPrint((short)(_autoPrintResults ? 1 : 0))
                    .WithGridType(_finalsGridType);

                if (_track != null && _track.Id != evt.Track.Id)
                    bBuilder.WithTrack(_track);

                if (_groups.Count > 1 && _groupType == GroupTypeInfo.Class)
                    bBuilder.SplitGridByClass();

                if (_champRound != null)
                    bBuilder.WithChampRound(_champRound.Value);

                // When a C final exists, the B final promotes _numberToPromoteFromC drivers from
                // it in addition to its heat qualifiers.
                if (cFinal != null)
                {
                    bBuilder.WithNumberOfQualifiers((short)_bFinalAutoQualifiers);
                    bBuilder.WithRepechage(cFinal, (short)_numberToPromoteFromC);
                }

                foreach (var h in heats) bBuilder.WithHeat(h);

                bFinal = bBuilder.Build(evt);
                // The B final sits one round after the C slot; with a last heat round of 6 that is
                // round 9.
                sessions.Add(new TemplatedSessionBuilder.TemplatedSession(Math.Max(9, lastHeatRound + 2), 1, bFinal, _groupSequence));
            }

            // The " A" is added only when a B final exists, so the name reads "<group> A Final"
            // alongside a B final and "<group> Final" on its own.
            var aBuilder = new SessionBuilder()
                .WithName($"{_groupName}{(bFinal != null ? " A" : "")} Final")
                .WithGridKey("a", 1, heats.SelectMany(h => h.Groups).Distinct().Select(g => g.GenerateGridKey()))
                .WithType(_finalsSessionType)
                .WithDuration(_aFinalDuration)
                .WithNumberOfQualifiers((short)_aFinalAutoQualifiers)
                .WithChampPoints(_finalsChampPoints, _splitFinalsChampPointsByClass)
                .WithTiebreak(_finalsTiebreak)
                .NumberOfResultsToPrint((short)(_autoPrintResults ? 1 : 0))
                .WithGridType(_finalsGridType);

            if (_track != null && _track.Id != evt.Track.Id)
                aBuilder.WithTrack(_track);

            if (_groups.Count > 1 && _groupType == GroupTypeInfo.Class)
                aBuilder.SplitGridByClass();

            if (_champRound != null)
                aBuilder.WithChampRound(_champRound.Value);

            foreach (var h in heats) aBuilder.WithHeat(h);

            // When a B final exists, the A final promotes _numberToPromoteFromB drivers from it as
            // a repechage.
            if (bFinal != null)
            {
                aBuilder.WithNumberOfQualifiers((short)_aFinalAutoQualifiers);
                aBuilder.WithRepechage(bFinal, (short)_numberToPromoteFromB);
            }

            // The A final always comes last, at round 10 or three rounds after the last heat,
            // whichever is later.
            sessions.Add(new TemplatedSessionBuilder.TemplatedSession(Math.Max(10, lastHeatRound + 3), 1, aBuilder.Build(evt), _groupSequence));
        }
    }
}
