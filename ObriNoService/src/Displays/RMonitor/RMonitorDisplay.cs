/*
 * Holds the per-session model that an RMonitor display is built from: session details, remaining
 * duration, race state, a class map and a competitor map keyed by event competitor id. A
 * SessionState is built from a Session and then fed timing-engine results through
 * UpdateCompetitors. That method filters the rows, ranks them by best lap, marks car numbers used
 * more than once and reports, per competitor, which kinds of data changed. SessionCompetitor keeps
 * the last values it was given and compares every new field against them, so repeated identical
 * results report no change. Heartbeat and PassingMessage are small immutable value carriers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Disposables;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Notification;
using Newtonsoft.Json;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Core.Model;
using NHibernate;
using ObriNo.Core;

namespace ObriNoService.Displays.RMonitor
{
    /// <summary>
    /// Mutable snapshot of one session; UpdateRemainingDuration, UpdateRunningTime, UpdateRaceState
    /// and UpdateCompetitors each refresh their own part of it.
    /// </summary>
    public class SessionState
    {
        public SessionState(Session newSession)
        {
            SessionId = newSession.Id;
            SessionNumber = newSession.Number;
            SessionName = newSession.Name;
            TrackLength = newSession.Track.Length;
            TrackName = newSession.Track.Name;

            // A lap-limited session starts with its lap count and zero remaining time; any other
            // session starts with 9999 laps and its configured time.
            RemainingLaps = newSession.Duration.Units == SessionDuration.Unit.Laps ? newSession.Duration.Laps : 9999;
            RemainingTime = newSession.Duration.Units != SessionDuration.Unit.Laps ? newSession.Duration.Time : TimeSpan.Zero;

            // Stays NotSet until UpdateRaceState is first called.
            CurrentRaceState = RaceState.NotSet;
            IsYellowFlagState = false;
            // Groups that share a race class collapse into one entry, and each class's display
            // number is its own id: groups with classes 3, 3 and 7 give {3: 3, 7: 7}.
            SessionClassMap = newSession.Groups
                .GroupBy(g => g.RaceClass.Id)
                .OrderBy(g => g.Key)
                .ToDictionary(
                    g => g.Key,
                    g => g
                        .Select(x => x.RaceClass)
                        .Take(1)
                        .Select(cls => new SessionClass(cls, g.Key))
                        .First()
                );
            // Starts empty and is filled only by UpdateCompetitors.
            SessionCompetitorMap = new Dictionary<int, SessionCompetitor>();
        }

        public int SessionId { get; private set; }

        public int SessionNumber { get; set; }
        public string SessionName { get; private set; }

        public int TrackLength { get; set; }
        public string TrackName { get; set; }

        public int? RemainingLaps { get; private set; }
        public TimeSpan? ElapsedDuration { get; private set; }
        public TimeSpan? RemainingTime { get; private set; }
        public TimeSpan? TimeOfDay { get; private set; }

        public RaceState CurrentRaceState { get; private set; }
        public bool IsYellowFlagState { get; private set; }

        public Dictionary<int, SessionClass> SessionClassMap { get; private set; }
        public Dictionary<int, SessionCompetitor> SessionCompetitorMap { get; private set; }

        /// <summary>
        /// Overwrites both values from the raw duration, which replaces the constructor's starting
        /// values.
        /// </summary>
        public void UpdateRemainingDuration(Duration duration)
        {
            RemainingLaps = duration.RawLaps;
            RemainingTime = duration.RawTime;
        }

        public void UpdateRunningTime(TimeSpan runningTime, TimeSpan timeOfDay)
        {
            ElapsedDuration = runningTime;
            TimeOfDay = timeOfDay;
        }

        /// <summary>
        /// The returned flags are (lap count rose or newly seen, running data changed, identity
        /// data changed), and only competitors with at least one true flag appear.
        /// </summary>
        public Dictionary<int, (bool lapIncreased, bool runningInfoChanged, bool compChange)> UpdateCompetitors(CurrentResult result)
        {
            var updated = new Dictionary<int, (bool, bool, bool)>();
            // Null rows, rows whose kart is unassigned and rows of transponders with no
            // competitor are dropped before ranking, so they get no best-lap position and never
            // enter the competitor map.
            var results = result.Result
                .Where(r => r is not null && !r.KartUnassigned && !r.IsUnmatchedTx)
                .Select(CompetitorResult.FromCompetitorInfo)
                .ToList();

            // Sorting copies the list but the elements are the same objects, so setting
            // BestLapPosition here also sets it on the items in results.
            var positionedResults = results
                .OrderBy(r => r, new CompetitorResultComparer())
                .ToList();

            // Positions start at 1: rows with best laps of 61.2 s, 60.8 s and none get positions
            // 2, 1 and 3.
            for (int i = 1; i <= positionedResults.Count; i++)
            {
                positionedResults[i - 1].BestLapPosition = i;
            }

            // Numbers held by more than one competitor, for example two entries both numbered 12;
            // Update appends the class code to their RegNumber.
            var duplicateNumbers = new HashSet<string>(
                results
                    .GroupBy(r => r.CompetitorNumber)
                    .Where(g => g.Count() > 1)
                    .Select(g => g.Key)
            );

            foreach (var res in results)
            {
                // Runs for every row, so a class not in the session's groups is added to
                // SessionClassMap even when the competitor is already known.
                var classNo = MapClass(res.CompetitorClassId, res.CompetitorClassName);

                if (SessionCompetitorMap.TryGetValue(res.EventCompetitorId, out var comp))
                {
                    // Update returns (running data changed, lap count rose or newly seen, identity
                    // changed); the local names and the Add below rearrange these into the order
                    // of this method's returned tuple.
                    var (statusChanged, orderChanged, definitionChanged) = comp.Update(res, classNo, duplicateNumbers.Contains(res.CompetitorNumber));
                    if (orderChanged || statusChanged || definitionChanged)
                    {
                        updated.Add(res.EventCompetitorId, (orderChanged, statusChanged, definitionChanged));
                    }
                    continue;
                }

                var comp2 = new SessionCompetitor();
                comp2.Update(res, classNo, duplicateNumbers.Contains(res.CompetitorNumber));
                SessionCompetitorMap[res.EventCompetitorId] = comp2;

                // A new competitor always reports running and identity data as changed; the first
                // flag is its Seen value, not a lap comparison.
                updated.Add(res.EventCompetitorId, (comp2.Seen, true, true));
            }

            return updated;
        }

        /// <summary>
        /// Returns a known class's number. An unknown class gets one more than the highest number
        /// in use, or 1 when the map is empty, and is stored so that later rows reuse it: with {3:
        /// 3, 7: 7}, class 12 gets 8.
        /// </summary>
        private int MapClass(int classId, string className)
        {
            if (SessionClassMap.TryGetValue(classId, out var cls))
            {
                return cls.Number;
            }

            var number = SessionClassMap.Count == 0 ? 0 : SessionClassMap.Values.Max(x => x.Number);
            var newClass = new SessionClass(classId, className, number + 1);

            SessionClassMap[classId] = newClass;
            return newClass.Number;
        }

        /// <summary>
        /// The yellow state can be true only when the new race state is RedFlag and isYellowFlag is
        /// true. Passing null keeps the previous yellow state, even if the race state changes.
        /// </summary>
        internal void UpdateRaceState(RaceState state, bool? isYellowFlag = null)
        {
            CurrentRaceState = state;
            if (isYellowFlag.HasValue)
            {
                IsYellowFlagState = state == RaceState.RedFlag && isYellowFlag.Value;
            }
        }

        /// <summary>
        /// Ranks faster best laps first and breaks equal times by the earlier best-lap timestamp.
        /// Competitors without a best lap go after all those with one and are ordered among
        /// themselves by grid position.
        /// </summary>
        private class CompetitorResultComparer : System.Collections.Generic.IComparer<CompetitorResult>
        {
            public int Compare(CompetitorResult x, CompetitorResult y)
            {
                // A zero best lap time means no best lap yet.
                if (x.BestLaptime > TimeStamp.Zero && y.BestLaptime > TimeStamp.Zero)
                {
                    if (x.BestLaptime == y.BestLaptime)
                    {
                        return (int)(x.BestLapTimestamp.LongValue - y.BestLapTimestamp.LongValue);
                    }

                    return (int)(x.BestLaptime.LongValue - y.BestLaptime.LongValue);
                }
                else if (x.BestLaptime == TimeStamp.Zero && y.BestLaptime == TimeStamp.Zero)
                {
                    return x.GridPosition - y.GridPosition;
                }
                else if (x.BestLaptime == TimeStamp.Zero)
                {
                    return 1; // Move competitor without a best lap to the end of the list
                }
                else
                {
                    return -1; // Move competitor without a best lap to the end of the list
                }
            }
        }
    }

    /// <summary>
    /// Registration number string sent to the display; ToString returns it as it is, and a default
    /// instance holds null.
    /// </summary>
    public readonly struct RegNumber
    {
        public RegNumber(string number)
        {
            Value = number;
        }

        public string Value { get; }
        public override string ToString() => Value;
    }

    /// <summary>
    /// Copy of one timing-engine CompetitorInfo row. Only BestLapPosition can be set from outside,
    /// because SessionState ranks the rows after they are built.
    /// </summary>
    public class CompetitorResult
    {
        public int CompetitorClassId { get; private set; }
        public string CompetitorClassName { get; private set; }
        public string ClassCode { get; private set; }
        public int EventCompetitorId { get; private set; }
        public int NumberOfLaps { get; private set; }
        public bool Seen { get; private set; }
        public int Position { get; private set; }
        public string CompetitorNumber { get; private set; }
        public string CompetitorName { get; private set; }
        public int Transponder { get; private set; }
        public string CountryCode { get; private set; }
        public TimeStamp LastLaptime { get; private set; }
        public TimeStamp RaceTime { get; private set; }
        public TimeStamp BestLaptime { get; private set; }
        public TimeStamp BestLapTimestamp { get; private set; }
        public int BestLapNumber { get; private set; }
        public int GridPosition { get; private set; }
        public int BestLapPosition { get; set; }

        /// <summary>
        /// SessionElapsedTime becomes RaceTime and CompetitorClass becomes ClassCode; the other
        /// fields keep their names.
        /// </summary>
        public static CompetitorResult FromCompetitorInfo(CompetitorInfo ci) => new()
        {
            CompetitorClassId = ci.CompetitorClassId,
            CompetitorClassName = ci.CompetitorClassName,
            ClassCode = ci.CompetitorClass,
            EventCompetitorId = ci.EventCompetitorId,
            NumberOfLaps = ci.NumberOfLaps,
            CompetitorName = ci.CompetitorName,
            Position = ci.Position,
            CompetitorNumber = ci.CompetitorNumber,
            Transponder = ci.Transponder,
            CountryCode = ci.CountryCode,
            LastLaptime = ci.LastLaptime,
            RaceTime = ci.SessionElapsedTime,
            BestLaptime = ci.BestLaptime,
            BestLapTimestamp = ci.BestLapTimestamp,
            BestLapNumber = ci.BestLapNumber,
            GridPosition = ci.GridPosition,
            Seen = ci.Seen
        };
    }

    /// <summary>
    /// Last values given for one competitor; Update compares each incoming field with them and
    /// reports which groups changed.
    /// </summary>
    public class SessionCompetitor
    {
        public RegNumber RegNumber { get; private set; }

        public string Number { get; private set; }
        public string FirstName { get; private set; }
        public string LastName { get; private set; }
        public string Transponder { get; private set; }
        public string Nationality { get; private set; }

        public int ClassNumber { get; private set; }
        public string AdditionalInfo { get; private set; }

        public int Position { get; private set; }
        public int Laps { get; private set; }
        public bool Seen { get; private set; }
        public TimeSpan? LastLapTime { get; private set; }
        public TimeSpan TotalTime { get; private set; }
        public TimeSpan BestLapTime { get; private set; }
        public int BestLapNumber { get; private set; }
        public int BestLapPosition { get; private set; }

        /// <summary>
        /// Writes only when the value differs under default equality and returns whether it wrote,
        /// so an identical result leaves every flag false.
        /// </summary>
        private bool Set<T>(Func<T> oldValueGetter, Action<T> valueSetter, T newValue)
        {
            var oldValue = oldValueGetter();
            if (EqualityComparer<T>.Default.Equals(oldValue, newValue))
                return false;

            valueSetter(newValue);
            return true;
        }

        /// <summary>
        /// String arguments pick this overload over the generic one: null becomes an empty string,
        /// so once a field is set, a null and an empty value count as the same.
        /// </summary>
        private bool Set(Func<string> oldValueGetter, Action<string> valueSetter, string newValue)
        {
            var sanitizedNewValue = newValue ?? "";
            if (string.Equals(oldValueGetter(), sanitizedNewValue))
                return false;

            valueSetter(sanitizedNewValue);
            return true;
        }

        public (bool, bool, bool) Update(CompetitorResult res, int classNumber, bool duplicateDriverNumber)
        {
            // Must be worked out before the Set calls below overwrite Laps and Seen; it is true
            // when the lap count rises or the competitor is seen for the first time.
            var orderChanged = res.NumberOfLaps > Laps || (res.Seen && !Seen);

            // With a duplicated number, number 12 and class code JR give 12JR. RegNumber is
            // replaced on every call and does not count toward any change flag.
            RegNumber = new RegNumber(duplicateDriverNumber ? res.CompetitorNumber + res.ClassCode : res.CompetitorNumber);

            // The first space-separated word becomes the first name and the rest, rejoined with
            // single spaces, the last name, so a three-word name gives one word and two words.
            var nameToks = res.CompetitorName.Split(' ');
            var first = nameToks.Length > 0 ? nameToks[0].Trim() : "";
            var last = string.Join(" ", nameToks.Skip(1)).Trim();

            // Each Set runs in its own statement so every field is refreshed; if they were joined
            // in one || chain, evaluation would stop at the first change.
            var numberChanged = Set(() => Number, v => Number = v, res.CompetitorNumber);
            var firstNameChanged = Set(() => FirstName, v => FirstName = v, first);
            var lastNameChanged = Set(() => LastName, v => LastName = v, last);
            // The transponder is kept as its decimal string and so compares through the string
            // overload.
            var transponderChanged = Set(() => Transponder, v => Transponder = v, res.Transponder.ToString());
            var nationalityChanged = Set(() => Nationality, v => Nationality = v, res.CountryCode);
            var classNumberChanged = Set(() => ClassNumber, v => ClassNumber = v, classNumber);
            var positionChanged = Set(() => Position, v => Position = v, res.Position);
            var seenChanged = Set(() => Seen, v => Seen = v, res.Seen);
            var lapsChanged = Set(() => Laps, v => Laps = v, res.NumberOfLaps);
            var lastLapTimeChanged = Set(() => LastLapTime, v => LastLapTime = v, res.LastLaptime.ToTimeSpan());
            var totalTimeChanged = Set(() => TotalTime, v => TotalTime = v, res.RaceTime.ToTimeSpan());
            var bestLaptimeChanged = Set(() => BestLapTime, v => BestLapTime = v, res.BestLaptime.ToTimeSpan());
            var bestLapNumberChanged = Set(() => BestLapNumber, v => BestLapNumber = v, res.BestLapNumber);
            var bestLapPositionChanged = Set(() => BestLapPosition, v => BestLapPosition = v, res.BestLapPosition);

            // Identity fields: number, names, transponder, nationality and class number.
            var anyStatusChanged = numberChanged
                || firstNameChanged
                || lastNameChanged
                || transponderChanged
                || nationalityChanged
                || classNumberChanged;

            // Running fields: position, seen state, laps and the lap and total times.
            var anyOrderChanged = positionChanged
                               || seenChanged
                               || lapsChanged
                               || lastLapTimeChanged
                               || totalTimeChanged
                               || bestLaptimeChanged
                               || bestLapNumberChanged
                               || bestLapPositionChanged;

            // Callers unpack these by position, so changing the order changes what
            // UpdateCompetitors reports.
            return (anyOrderChanged, orderChanged, anyStatusChanged);
        }
    }

    /// <summary>
    /// A class's id, name and display number. It is built from a RaceClass at session start, or
    /// from a result row's id and name when the class is not in the session's groups.
    /// </summary>
    public class SessionClass
    {
        public SessionClass(RaceClass cls, int clsNumber)
        {
            Id = cls.Id;
            Number = clsNumber;
            Name = cls.Name;
        }

        public SessionClass(int classId, string className, int number)
        {
            Id = classId;
            Name = className;
            Number = number;
        }

        public int Id { get; private set; }
        public int Number { get; private set; }
        public string Name { get; private set; }
    }

    /// <summary>
    /// Immutable snapshot of session progress. Its Formatted properties render the times as
    /// hh:mm:ss and the flag description padded to six characters.
    /// </summary>
    public readonly struct Heartbeat
    {
        public Heartbeat(int lapsToGo, TimeSpan timeToGo, TimeSpan timeOfDay, TimeSpan raceTime, RmonitorFlagStatus flagStatus)
        {
            LapsToGo = lapsToGo;
            TimeToGo = timeToGo;
            TimeOfDay = timeOfDay;
            RaceTime = raceTime;
            FlagStatus = flagStatus;
        }

        public int LapsToGo { get; }
        public string FormattedLapsToGo => LapsToGo.ToString();
        public TimeSpan TimeToGo { get; }
        public string FormattedTimeToGo => TimeToGo.ToString(@"hh\:mm\:ss");
        public TimeSpan TimeOfDay { get; }
        public string FormattedTimeOfDay => TimeOfDay.ToString(@"hh\:mm\:ss");
        public TimeSpan RaceTime { get; }
        public string FormattedRaceTime => RaceTime.ToString(@"hh\:mm\:ss");
        public RmonitorFlagStatus FlagStatus { get; }
        public string FormattedFlagStatus => FlagStatus.Description().PadRight(6);

        /// <summary>
        /// While this heartbeat's race time is above zero and its flag is not Finish, it compares
        /// formatted race times; otherwise it compares formatted times of day. Whole seconds only
        /// count, so 00:01:05.2 and 00:01:05.9 compare equal.
        /// </summary>
        public bool ShouldPublish(Heartbeat other) =>
            RaceTime > TimeSpan.Zero && FlagStatus != RmonitorFlagStatus.Finish
                ? string.Equals(FormattedRaceTime, other.FormattedRaceTime, StringComparison.Ordinal)
                : string.Equals(FormattedTimeOfDay, other.FormattedTimeOfDay, StringComparison.Ordinal);
    }
    /// <summary>
    /// One lap crossing for the display: the competitor's registration number, lap time and total
    /// time.
    /// </summary>
    public readonly struct PassingMessage
    {
        public PassingMessage(RegNumber competitorRegNumber, TimeSpan lapTime, TimeSpan totalTime)
        {
            CompetitorRegNumber = competitorRegNumber;
            LapTime = lapTime;
            TotalTime = totalTime;
        }

        public RegNumber CompetitorRegNumber { get; }
        public TimeSpan LapTime { get; }
        public TimeSpan TotalTime { get; }
    }
}
