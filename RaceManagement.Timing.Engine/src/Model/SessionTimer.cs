/*
 * Keeps a motor-race session clock and publishes the session time, remaining duration and end of
 * session as Rx streams. A wall-clock start time drives the session time, and a timing timestamp
 * is used to place competitor crossings on that clock; pausing and resuming shift both through a
 * resume offset. An interval timer calls UpdateSessionTime on every tick, which publishes the
 * whole-second session time and then calls UpdateSessionDuration. That method picks a timed or a
 * lap-based calculation and publishes only when something shown has changed. SetCurrentResult
 * feeds in leader data for last-lap and race-end detection, and Initialize is expected before
 * starting so that a duration is set.
 */
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace RaceManagement.Timing.Engine.Model;

public class SessionTimer : ISessionTimer, IDisposable
{
    private readonly ILogger _logger;
    private readonly ICurrentTime _time;
    private readonly IScheduler _timerScheduler;
    private const string RaceEnd = "RACE END";
    private const string LastLap = "LAST LAP";
    /// <summary>
    /// Each flag makes the LAST LAP or RACE END calculation log only once while that state lasts;
    /// the flags are cleared when the state is left or the timer is reset.
    /// </summary>
    private bool _loggedLastLap;
    private bool _loggedRaceEnd;
    /// <summary>
    /// Holds the result snapshot from before the leader's lap count last went up, so the prior
    /// leader's estimated lap can be logged next to the current one.
    /// </summary>
    private CurrentResult? _previousLapResult;
    private CurrentResult? _currentResult;
    private readonly Subject<Duration> _remainingDurationSubject = new();
    private readonly Subject<RaceTimeArgs> _sessionTimeSubject = new();
    private readonly Subject<Unit> _sessionEndedSubject = new();
    private readonly Subject<TimeSpan> _timerPaused = new();
    private readonly Subject<Unit> _timerResumed = new();

    private RaceState _raceState;
    /// <summary>
    /// Item1 is the duration as configured and Item2 is the one actually counted down; they differ
    /// only after a time-plus-lap session has been turned into a fixed lap count.
    /// </summary>
    private (SessionDuration, SessionDuration) _duration;
    private Count _durationDirection;
    /// <summary>
    /// Look-ahead window used to decide whether the leader is about to cross the line, and taken
    /// off the practice end time before RACE END is shown.
    /// </summary>
    private TimeStamp _advance = TimeStamp.Zero;
    private IDisposable _timer;
    /// <summary>
    /// These hold the last values published, so each tick publishes only on change; setting them to
    /// null forces the next tick to publish.
    /// </summary>
    private TimeSpan? _lastPublishedSessionTime;
    private TimeSpan? _lastPublishedTimeOfDay;
    private Duration? _lastPublishedRemainingDuration;
    /// <summary>
    /// Session time frozen at the moment of pausing, excluding any earlier resume offset.
    /// </summary>
    private TimeSpan? _pauseTime;
    /// <summary>
    /// Wall-clock time spent paused, subtracted from the session time after a resume that applies
    /// an offset.
    /// </summary>
    private TimeSpan? _resumeOffset;
    /// <summary>
    /// Leader lap number fixed once the timed race enters its final lap; it stays set until the
    /// next start or reset.
    /// </summary>
    private int? _lastLapNumber;
    private bool _showRaceTime;

    public SessionTimer(
        ILogger logger, 
        ICurrentTime time,
        IScheduler timerScheduler = null)
    {
        _logger = logger;
        _time = time;
        // Tests can inject a virtual-time scheduler here so the interval ticks can be driven by
        // hand.
        _timerScheduler = timerScheduler ?? Scheduler.Default;
    }

    public void Start(DateTime startTime, TimeStamp timeStamp)
    {
        InternalStart(startTime, timeStamp, TimerMode.RaceTime);
        _logger.InfoFormat($"Timer started: st:{startTime:HH_mm_ss_fff}, ts:{timeStamp}");
    }

    public void ManualStart(DateTime time, TimeStamp? timeStamp)
    {
        InternalStart(time, timeStamp, TimerMode.Manual);
        _logger.InfoFormat($"Timer started MANUALLY: st:{time:HH_mm_ss_fff}, ts:{timeStamp}");
    }

    public bool Paused { get; private set; }

    public bool IsStarted => SessionStartTime != null;

    /// <summary>
    /// Clears every last-published value so the call to UpdateSessionTime below publishes at once.
    /// A null start time, as used by Reset, leaves the timer unstarted, so later ticks publish a
    /// zero session time.
    /// </summary>
    private void InternalStart(DateTime? startTime, TimeStamp? timeStamp, TimerMode mode)
    {
        SessionStartTime = startTime;
        SessionStartTimestamp = timeStamp;
        SessionEndTime = null;
        Mode = mode;
        _lastPublishedSessionTime = null;
        _lastPublishedRemainingDuration = null;
        _lastPublishedTimeOfDay = null;
        _lastLapNumber = null;

        _logger.DebugFormat($"Start: st:{startTime:HH_mm_ss_fff}, ts:{timeStamp}, mode:{mode}");
        UpdateSessionTime();

        // The interval is created only once; a timer that already exists, for example one made by
        // Resume at 200 ms, keeps its own rate.
        if (_timer == null && SessionStartTime != null)
        {
            _timer =
                Observable.Interval(TimeSpan.FromMilliseconds(100), _timerScheduler)
                    .Subscribe(_ => UpdateSessionTime());
        }
    }

    /// <summary>
    /// Clears pause, offset, results and end mode, then restarts through InternalStart with no
    /// start time, which leaves IsStarted false but does not stop a running interval timer.
    /// </summary>
    public void Reset()
    {
        SessionEndTime = null;
        _resumeOffset = null;
        Paused = false;
        _pauseTime = null;
        _previousLapResult = null;
        _currentResult = null;
        _loggedLastLap = false;
        _loggedRaceEnd = false;
        EndMode = TimerEndMode.Automatic;
        InternalStart(null, null, TimerMode.RaceTime);
        _logger.InfoFormat($"Timer Reset");
    }

    /// <summary>
    /// Both duration slots take the same value, which undoes any earlier conversion to laps.
    /// </summary>
    public void Initialize(SessionDuration duration,Count durationDirection)
    {
        _duration = (duration, duration);
        _durationDirection = durationDirection;

        _currentResult = null;
        _raceState = RaceState.NotSet;
        _showRaceTime = true;

        Reset();

        _logger.InfoFormat($"Timer Initialized. Dur: {duration}, dir: {durationDirection}");
    }

    /// <summary>
    /// Moves the session start to a new official time and timestamp and forces the next tick to
    /// publish.
    /// </summary>
    public void UpdateStartTimestamp(DateTime startTime, TimeStamp timeStamp)
    {
        var logMessage = $"Start time updated: st:{startTime:HH_mm_ss_fff}, ts:{timeStamp}";

        // A manual start made before the official one keeps its start time, and only the timestamp
        // is moved to match it. With no prior timestamp, diff is the wall-clock gap, so the new
        // timestamp is back-dated by how far the manual start came first. With a prior timestamp,
        // subtracting diff gives back that prior timestamp.
        if (Mode == TimerMode.Manual && SessionStartTime != null && SessionStartTime < startTime)
        {
            var diff = !SessionStartTimestamp.HasValue
                ? startTime - SessionStartTime!.Value
                : TimeSpan.FromSeconds((timeStamp - SessionStartTimestamp.Value).DoubleValue);
            SessionStartTimestamp = timeStamp - new TimeStamp(diff.TotalSeconds);
        }
        else
        {
            SessionStartTime = startTime;
            SessionStartTimestamp = timeStamp;
        }

        _lastPublishedSessionTime = null;
        _lastPublishedRemainingDuration = null;
        _lastPublishedTimeOfDay = null;
        _loggedLastLap = false;
        _loggedRaceEnd = false;


        UpdateSessionTime();

        _logger.InfoFormat(logMessage);

        if (_timer == null)
        {
            _timer =
                Observable.Interval(TimeSpan.FromMilliseconds(200), _timerScheduler)
                    .Subscribe(_ => UpdateSessionTime());
        }
    }

    /// <summary>
    /// Freezes the session time at endTime; CalculateSessionTime measures up to SessionEndTime from
    /// now on, and the timed remaining duration shows RACE END.
    /// </summary>
    public void Stop(DateTime endTime)
    {
        SessionEndTime = endTime;
        UpdateSessionTime();
    }

    /// <summary>
    /// Takes the resume offset off the live session time, so a second pause holds the clock where
    /// the display showed it and not at the raw wall-clock elapsed time.
    /// </summary>
    public TimeSpan Pause()
    {
        var (sessionTime, offsetTime) = CalculateSessionTime(_time.Now);
        return Pause(sessionTime - (_resumeOffset ?? TimeSpan.Zero));
    }

    /// <summary>
    /// Has no effect on a timer that was never started and returns zero for it. Otherwise it
    /// records the pause point and publishes it on TimerPaused.
    /// </summary>
    public TimeSpan Pause(TimeSpan sessionTime)
    {
        if (SessionStartTime == null)
        {
            return TimeSpan.Zero;
        }

        Paused = true;
        _pauseTime = sessionTime;
        UpdateSessionDuration(_time.Now);

        _logger.InfoFormat($"Paused: {_pauseTime}");
        _timerPaused.OnNext(sessionTime);

        return sessionTime;
    }

    /// <summary>
    /// The offset is the wall-clock time since start minus the paused session time. For example,
    /// paused at 10:00 of session time and resumed 12:00 after start gives a 2:00 offset, so the
    /// display carries on from 10:00. Without applyOffset the clock jumps back to real elapsed
    /// time.
    /// </summary>
    public void Resume(bool applyOffset)
    {
        var now = _time.Now;

        _resumeOffset = !applyOffset
            ? null
            : (now - SessionStartTime)
            - _pauseTime;

        // Clears any stop so that CalculateSessionTime goes back to measuring against the current
        // time.
        SessionEndTime = null;

        Paused = false;
        
        _logger.InfoFormat($"Resumed: offset:{_resumeOffset}");

        if (_timer == null)
        {
            _timer =
                Observable.Interval(TimeSpan.FromMilliseconds(200), _timerScheduler)
                    .Subscribe(_ => UpdateSessionTime());
        }

        UpdateSessionTime();
        _timerResumed.OnNext(Unit.Default);
    }

    public void SetAdvance(int advanceInSeconds)
    {
        _advance = new TimeStamp(advanceInSeconds * 1000);
        _logger.InfoFormat("Advance set to {0}", _advance);
    }

    /// <summary>
    /// Makes UpdateStartTimestamp keep the existing start time when an earlier one is already set.
    /// </summary>
    public void SetToManual()
    {
        Mode = TimerMode.Manual;
    }

    /// <summary>
    /// Manual end mode turns off the automatic LAST LAP and RACE END detection in both duration
    /// calculations.
    /// </summary>
    public enum TimerEndMode
    {
        Automatic,
        Manual
    }

    public void SwitchToManualEndMode()
    {
        EndMode = TimerEndMode.Manual;
    }

    /// <summary>
    /// Replaces both duration slots but leaves _lastLapNumber as it is. The cleared last-published
    /// duration forces the next update to publish.
    /// </summary>
    public void SetDuration(SessionDuration duration, Count direction)
    {
        _duration = (duration, duration);
        _durationDirection = direction;
        _lastPublishedRemainingDuration = null;

        if (!Paused)
        {
            UpdateSessionDuration(_time.Now);
        }
    }

    /// <summary>
    /// The session time is cut to whole seconds, dropping the days part. After a stop the session
    /// time no longer changes, so a change in the time-of-day second is what keeps publishing
    /// going.
    /// </summary>
    private void UpdateSessionTime()
    {
        var now = _time.Now;
        var timeOfDay = now.TimeOfDay;
        var (time, offsetTime) = CalculateSessionTime(now);
        var sessionTime = new TimeSpan(time.Hours, time.Minutes, time.Seconds);

        if (_lastPublishedSessionTime == null ||
            HasTimeChanged(time, _lastPublishedSessionTime!.Value) ||
            SessionEndTime != null && _lastPublishedTimeOfDay != null && 
            HasTimeChanged(timeOfDay, _lastPublishedTimeOfDay!.Value))
        {
            var offsetSessionTime = new TimeSpan(offsetTime.Hours, offsetTime.Minutes, offsetTime.Seconds);
            var wholeSecondTimeOfDay = new TimeSpan(timeOfDay.Hours, timeOfDay.Minutes, timeOfDay.Seconds);

            _logger.Info($"Publishing session time : [{sessionTime}, {offsetSessionTime}, {wholeSecondTimeOfDay} ({now.TimeOfDay})]");
            _sessionTimeSubject.OnNext(new RaceTimeArgs(sessionTime, offsetSessionTime, wholeSecondTimeOfDay));
        }

        // These are stored before the duration update because the duration calculations read
        // _lastPublishedSessionTime as the current session time.
        _lastPublishedSessionTime = time;
        _lastPublishedTimeOfDay = timeOfDay;
        UpdateSessionDuration(now);
    }

    /// <summary>
    /// Compares only the hours, minutes and seconds parts, so 1:02:03.4 and 1:02:03.9 count as
    /// unchanged. Two nulls count as unchanged, and one null counts as changed.
    /// </summary>
    private bool HasTimeChanged(TimeSpan? sessionTime, TimeSpan? value)
    {
        if (sessionTime == null && value == null)
        {
            return false;
        }

        if (sessionTime == null || value == null)
        {
            return true;
        }

        if (sessionTime.Value.Hours == value.Value.Hours
            && sessionTime.Value.Minutes == value.Value.Minutes
            && sessionTime.Value.Seconds == value.Value.Seconds)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Turns a time-plus-lap session into a total lap count from the leader's race time less any
    /// resume offset. With a 20:00 limit plus 1 lap and the leader on 10 laps: at 19:50 the total
    /// is 12. At 20:30 with a 1:00 last lap the limit fell within that lap, giving 11. At 22:00
    /// with a 1:00 last lap it gives 10.
    /// </summary>
    private int CalculateTotalLaps(SessionDuration duration, TimeSpan sessionTime, TimeSpan runningTime, CompetitorInfo leader)
    {
        var elapsedtime = leader.RaceTime.Subtract(_resumeOffset ?? TimeSpan.Zero);

        if (elapsedtime < new TimeStamp(duration.Time))
        {
            return leader.AdjustedLaps + 1 + duration.Laps;
        }

        if (elapsedtime - leader.LastLaptime < new TimeStamp(duration.Time))
        {
            return leader.AdjustedLaps + duration.Laps;
        }

        return leader.AdjustedLaps + duration.Laps - 1;
    }

    public void ShowRaceTime(bool show)
    {
        _showRaceTime = show;
        UpdateSessionDuration(_time.Now);
    }

    /// <summary>
    /// Gives the session time less how far the run start came after the session start timestamp.
    /// For example, a 30:00 session time and a run starting 5:00 in gives 25:00. A run starting
    /// before the session counts as starting at zero.
    /// </summary>
    public TimeStamp CalculateTotalRunTime(TimeStamp runStartTimestamp)
    {
        return CalculateTotalRunTime(runStartTimestamp, _time.Now);
    }

    private TimeStamp CalculateTotalRunTime(TimeStamp runStartTimestamp, DateTime currentTime)
    {
        var offset = runStartTimestamp - (SessionStartTimestamp ?? TimeStamp.Zero);

        if (offset < TimeStamp.Zero)
        {
            offset = TimeStamp.Zero;
        }

        return new TimeStamp(CalculateSessionTime(currentTime).Item1) - offset;
    }

    /// <summary>
    /// Returns the raw elapsed time first and the offset-adjusted, pause-aware time second; both
    /// are zero when the timer has not started.
    /// </summary>
    private (TimeSpan, TimeSpan) CalculateSessionTime(DateTime currentTime)
    {
        var sessionTime = TimeSpan.Zero;

        if (SessionStartTime != null)
        {
            var startTime = SessionStartTime.Value;
            sessionTime = SessionEndTime != null
                ? SessionEndTime.Value.Subtract(startTime)
                : currentTime.Subtract(startTime);
        }
        var offsetTime = TimeSpan.FromMilliseconds(CalculateOffsetTime(sessionTime, currentTime).TotalMilliseconds);

        return (sessionTime, offsetTime);
    }

    /// <summary>
    /// Any exception is caught and nothing is published for that update, so the last-published
    /// duration is left as it was.
    /// </summary>
    private void UpdateSessionDuration(DateTime currentTime)
    {
        try
        {
            Duration sessionDuration = default;
            var (sessionTime, offsetSessionTime) = CalculateSessionTime(currentTime);

            // Once the offset time passes the time part of a time-plus-lap session and a seen
            // leader exists, Item2 is replaced by a lap count. The units-equality test stops this
            // from repeating once Item2 carries different units.
            if (_duration.Item1 != null &&
                _duration.Item1.Units == SessionDuration.Unit.TimePlusLap &&
                _duration.Item1.Units == _duration.Item2.Units &&
                offsetSessionTime >= _duration.Item1.Time &&
                _currentResult != null && _currentResult.Value.Result != null)
            {
                var leader = _currentResult.Value.Result.FirstOrDefault(x => x != null && x.Seen);

                if (leader != null)
                {
                    var lapCount = CalculateTotalLaps(_duration.Item1, sessionTime, offsetSessionTime, leader);
                    _logger.Info($"Converting from time to laps for {_duration.Item1.Time} + {_duration.Item1.Laps}l [st: {sessionTime}, rt: {offsetSessionTime}, ldrTime: {leader.RaceTime}, lap: {leader.AdjustedLaps}]");
                    _duration = (_duration.Item1, SessionDuration.WithLaps(lapCount));
                }
            }

            // A null Item2 matches no case and leaves the default Duration.
            switch (_duration.Item2?.Units)
            {
                case SessionDuration.Unit.Laps:
                    sessionDuration = GetLapsRemainingDuration();
                    break;
                case SessionDuration.Unit.Time:
                case SessionDuration.Unit.TimePlusLap:
                    sessionDuration = GetTimedSessionRemainingDuration();
                    break;
            }

            // A change in any shown field, including the race-time visibility flag, causes a
            // publish; remaining times are compared only to the whole second.
            if (_lastPublishedRemainingDuration == null ||
                _lastPublishedRemainingDuration.Value.RawLaps != sessionDuration.RawLaps ||
                HasTimeChanged(_lastPublishedRemainingDuration.Value.RawTime, sessionDuration.RawTime) ||
                _lastPublishedRemainingDuration.Value.IsLastLap != sessionDuration.IsLastLap ||
                _lastPublishedRemainingDuration.Value.HasFinished != sessionDuration.HasFinished ||
                _lastPublishedRemainingDuration.Value.FormattedValue != sessionDuration.FormattedValue ||
                _lastPublishedRemainingDuration.Value.ShowRaceTime != _showRaceTime)
            {

                _logger.DebugFormat($"Publishing duration {sessionDuration.FormattedValue} [{sessionDuration.RawTime}/{sessionDuration.RawLaps}] {((sessionDuration.IsLastLap) ? "LL" : "")} {((sessionDuration.HasFinished) ? "FIN" : "")}");

                _remainingDurationSubject.OnNext(sessionDuration);
            }

            // SessionEnded fires on the change to finished, not on every finished update, and
            // never before a start.
            if (SessionStartTime != null && sessionDuration.HasFinished)
            {
                if (_lastPublishedRemainingDuration == null || !_lastPublishedRemainingDuration.Value.HasFinished)
                {
                    _logger.Debug("Publishing Session ended");
                    _sessionEndedSubject.OnNext(Unit.Default);
                }
            }

            _lastPublishedRemainingDuration = sessionDuration;
        }
        catch (Exception ex)
        {
            
        }
    }

    /// <summary>
    /// Builds the remaining or elapsed time for timed sessions and, for races, works out the LAST
    /// LAP and RACE END text from the leader's crossings.
    /// </summary>
    private Duration GetTimedSessionRemainingDuration()
    {
        var duration = _duration.Item2;
        var remainingTime = duration.ToTimeSpan();
        TimeSpan time;

        // While paused, both values come from the frozen pause time, and no leader logic runs.
        if (SessionEndTime == null && Paused && _pauseTime != null)
        {
            var localTime = _pauseTime!.Value;
            time = remainingTime.Subtract(localTime);
            return Duration.Time(FormatTime(_durationDirection == Count.Up ? localTime : time),
                time, false, false, _durationDirection, duration, localTime, _showRaceTime, EndMode == TimerEndMode.Manual);
        }

        var durationTimestamp = duration.ToTimeStamp();
        var offsetDuration = CalculateOffsetDuration(_lastPublishedSessionTime ?? TimeSpan.Zero);

        var leader = _currentResult?.Result?.FirstOrDefault(x => x != null && x.Seen);
        var priorLeader = _previousLapResult?.Result?.FirstOrDefault(x => x != null && x.Seen);

        var subtract = remainingTime.Subtract(offsetDuration);
        // The remaining time is held at zero once the session runs past its duration.
        var adjustedTime = subtract < TimeSpan.Zero ? TimeSpan.Zero : subtract;

        time = _durationDirection == Count.Up ? offsetDuration : adjustedTime;

        if (SessionEndTime != null)
        {
            return Duration.Time(RaceEnd, adjustedTime, false, true, _durationDirection, duration, offsetDuration, _showRaceTime, EndMode == TimerEndMode.Manual);
        }

        if (leader != null && EndMode == TimerEndMode.Automatic)
        {
            if (_currentResult.Value.Session.SessionType.IsRace)
            {
                var isExpected = IsExpectedV2(leader);
                var leadersNextExpectedTime = CalculateOffsetDuration(leader.LastLapTimestamp + leader.EstimatedLaptime);

                var leadersOffsetTime = CalculateOffsetDuration(leader.LastLapTimestamp);
                // A plain timed race enters its last lap one estimated leader lap before time
                // expires. A time-plus-lap race waits for the full time, because its extra lap is
                // added after that.
                TimeStamp lastLapThreshold =
                    duration.Units == SessionDuration.Unit.TimePlusLap
                        ? durationTimestamp
                        : durationTimestamp.Subtract(leader.EstimatedLaptime);

                // The last-lap state starts when the leader has already crossed past the
                // threshold, or is expected to cross soon at or past it, or has reached the
                // recorded last lap number.
                if (leadersOffsetTime > lastLapThreshold ||
                    isExpected && leadersNextExpectedTime >= lastLapThreshold && leadersNextExpectedTime >= lastLapThreshold.Subtract(_advance) ||
                    _lastLapNumber != null && leader.AdjustedLaps >= _lastLapNumber.Value)
                {
                    // Fixed only once. For example, with a 20:00 race and a 1:00 estimated lap the
                    // threshold is 19:00, so a leader on 15 laps who crossed at 19:10 fixes lap
                    // 15, while one only expected past 19:00 fixes lap 16.
                    if (_lastLapNumber == null)
                    {
                        _lastLapNumber = leadersOffsetTime > lastLapThreshold
                            ? leader.AdjustedLaps
                            : leader.AdjustedLaps + 1;
                    }

                    var leaderToString = $"{leader.CompetitorNumber} {leader.AdjustedLaps}l, rt:{leader.RaceTime} ll:{leader.EstimatedLaptime} prevtm:{priorLeader?.EstimatedLaptime ?? TimeStamp.Zero}, lastTs:{leader.LastLapTimestamp}";
                    string lapText;

                    // RACE END is shown once the leader has gone beyond the last lap number, or is
                    // about to cross while on it; otherwise LAST LAP is shown.
                    if (leader.AdjustedLaps > _lastLapNumber || isExpected &&  leader.AdjustedLaps == _lastLapNumber)
                    {
                        if (!_loggedRaceEnd)
                        {
                            _logger.Info($"RACE_END calculated [advance:{_advance},dur:{offsetDuration},durationTimestamp:{durationTimestamp},leader:{leaderToString},leadersOffsetTime:{leadersOffsetTime},lastLapThreshold:{lastLapThreshold},isExpected:{isExpected},leadersNextExpectedTime:{leadersNextExpectedTime},Laps:{leader.AdjustedLaps},LastLapNo{_lastLapNumber},resumeOffset:{_resumeOffset}");
                        }

                        lapText = RaceEnd;
                        _loggedRaceEnd = true;
                    }
                    else
                    {
                        if (!_loggedLastLap)
                        {
                            _logger.Info($"LAST_LAP calculated [advance:{_advance},dur:{offsetDuration},durationTimestamp:{durationTimestamp},leader:{leaderToString},leadersOffsetTime:{leadersOffsetTime},lastLapThreshold:{lastLapThreshold},isExpected:{isExpected},leadersNextExpectedTime:{leadersNextExpectedTime},Laps:{leader.AdjustedLaps},LastLapNo{_lastLapNumber},resumeOffset:{_resumeOffset}");
                        }

                        lapText = LastLap;
                        _loggedLastLap = true;
                        _loggedRaceEnd = false;
                    }

                    // Both flags compare the leader's laps with the fixed last lap number and stay
                    // false until that number is set.
                    var isLastLap = leader.AdjustedLaps > _lastLapNumber && _lastLapNumber != null;
                    var hasFinished = leader.AdjustedLaps == _lastLapNumber && _lastLapNumber != null;

                    // Clears the log-once flags so the messages are logged again if the state
                    // comes back.
                    if (!hasFinished && !isLastLap)
                    {
                        _loggedLastLap = false;
                        _loggedRaceEnd = false;
                    }

                    return Duration.Time(lapText, adjustedTime, hasFinished, isLastLap, _durationDirection, duration, offsetDuration, _showRaceTime, EndMode == TimerEndMode.Manual);
                }
            }
        }

        // Non-race timed sessions show RACE END once the elapsed time is within the advance of the
        // end, and set the last-lap flag only after the full duration has passed.
        var showDuration = EndMode == TimerEndMode.Automatic &&
                           duration.Units == SessionDuration.Unit.Time &&
                           _currentResult != null &&
                           !_currentResult.Value.Session.SessionType.IsRace &&
                           offsetDuration > remainingTime.Subtract(_advance.ToTimeSpan());

        string timeText = showDuration
            ? RaceEnd
            : FormatTime(time);

        var isPracticeLastLap = duration.Units == SessionDuration.Unit.Time && _currentResult != null && !_currentResult.Value.Session.SessionType.IsRace && offsetDuration > remainingTime &&
                                EndMode == TimerEndMode.Automatic;

        return Duration.Time(timeText, adjustedTime, false, isPracticeLastLap, _durationDirection, duration, offsetDuration, _showRaceTime, EndMode == TimerEndMode.Manual);
    }

    /// <summary>
    /// Counts laps for lap-based sessions, using the seen competitor with the most laps, and the
    /// lower race time to break a tie.
    /// </summary>
    private Duration GetLapsRemainingDuration()
    {
        var duration = _duration.Item2;
        var leader = _currentResult?.Result.Any(x => x.Seen) == true 
            ? _currentResult.Value.Result.Where(x => x != null && x.Seen).OrderByDescending(x => x.AdjustedLaps).ThenBy(x => x.RaceTime).FirstOrDefault() 
            : null;

        // Laps count as zero before the start and during the not-set, false-start and formation
        // states, so the full lap total is shown then.
        var leaderLaps = leader != null && SessionStartTime != null &&
                         _raceState != RaceState.NotSet && _raceState != RaceState.FalseStart && _raceState != RaceState.Formation
            ? leader!.AdjustedLaps
            : 0;
        var lapsToGo = Math.Max(0, duration.Laps - leaderLaps);

        var lap = _durationDirection == Count.Up ? leaderLaps : lapsToGo;
        var isExpected = IsExpectedV2(leader);

        var leaderToString = leader == null
            ? "NO LEADER"
            : $"{leader.CompetitorNumber} {leader.AdjustedLaps}l, rt:{leader.RaceTime} ll:{leader.EstimatedLaptime}, lastTs:{leader.LastLapTimestamp}";

        var leadersNextExpectedTime =
            CalculateOffsetDuration(leader == null ? TimeStamp.Zero : leader.LastLapTimestamp + leader.EstimatedLaptime);

        var currentTime = CalculateOffsetDuration(_lastPublishedSessionTime ?? TimeSpan.Zero);

        // A leader who is about to cross moves the display on by one lap early, in whichever
        // direction it counts.
        if (leader != null && leader.AdjustedLaps > 0 && isExpected)
        {
            lap = _durationDirection == Count.Up ? lap + 1 : lap - 1;
        }

        // A time-plus-lap session configured with one extra lap shows 0:00 instead of 2 LAPS.
        var timeText = _duration.Item1.Units == SessionDuration.Unit.TimePlusLap && _duration.Item1.Laps == 1 && lap == 2
            ? "0:00"
            : FormatLaps(lap);

        // For example, in a 10-lap race with the leader on 9 laps, one lap remains, so RACE END
        // shows if the leader is about to cross and LAST LAP otherwise. With the leader on 8 laps
        // and about to cross, LAST LAP also shows.
        if (SessionEndTime != null || EndMode == TimerEndMode.Automatic && (lapsToGo == 0 || (lapsToGo == 1 && isExpected)))
        {
            if (!_loggedRaceEnd)
            {
                _logger.Info($"RACE_END calculated [advance:{_advance}, sessionTime: {currentTime}, remaining:{lapsToGo},leaderExpected:{isExpected},leader:{leaderToString},leadersNextExpectedTime:{leadersNextExpectedTime},Laps:{leader?.AdjustedLaps},LastLapNo{_lastLapNumber},resumeOffset:{_resumeOffset}");
            }

            timeText = RaceEnd;
            _loggedRaceEnd = true;
        }
        else if (EndMode == TimerEndMode.Automatic)
        {
            if (lapsToGo == 1 || lapsToGo == 2 && isExpected)
            {
                if (!_loggedLastLap)
                {
                    _logger.Info($"LAST_LAP calculated [advance:{_advance}, sessionTime: {currentTime}, leader:{leaderToString},isExpected:{isExpected},leadersNextExpectedTime:{leadersNextExpectedTime},Laps:{leader?.AdjustedLaps},LastLapNo{_lastLapNumber},resumeOffset:{_resumeOffset}");
                }

                timeText = LastLap;
                _loggedLastLap = true;
                _loggedRaceEnd = false;
            }
        }

        // The log-once flags are cleared unless the leader is on the final lap or has finished.
        var hasFinished = leaderLaps >= duration.Laps;
        if (leaderLaps != duration.Laps - 1 && !hasFinished)
        {
            _loggedLastLap = false;
            _loggedRaceEnd = false;
        }

        // In manual end mode with nothing left to go, this falls through to the ordinary return at
        // the end. The boolean pair passed below differs between the zero-to-go and one-to-go
        // returns.
        if (SessionEndTime != null || lapsToGo == 0)
        {
            if (EndMode == TimerEndMode.Automatic)
            {
                return Duration.Laps(timeText, lap, 0, false, true, _durationDirection, duration, leaderLaps,
                    currentTime, _showRaceTime, EndMode == TimerEndMode.Manual);
            }
        }
        else if (EndMode == TimerEndMode.Automatic && lapsToGo == 1)
        {
            return Duration.Laps(timeText, lap, lapsToGo, true, false, _durationDirection, duration, leaderLaps,
                currentTime, _showRaceTime, EndMode == TimerEndMode.Manual);
        }

        return Duration.Laps(timeText, lap, lapsToGo, false, false, _durationDirection, duration, leaderLaps,
            currentTime, _showRaceTime, EndMode == TimerEndMode.Manual);
    }

    /// <summary>
    /// Shows time durations as m:ss under an hour and h:mm:ss from an hour up; other units use the
    /// duration's own formatted value, and null gives an empty string.
    /// </summary>
    private string FormatDuration(SessionDuration duration)
    {
        if (duration == null)
        {
            return string.Empty;
        }

        switch (duration.Units)
        {
            case SessionDuration.Unit.Time:
            case SessionDuration.Unit.TimePlusLap:
                var time = duration.ToTimeSpan();
                return time.Hours <= 0 ? time.ToString("m\\:ss") : time.ToString("h\\:mm\\:ss");
        }

        return duration.FormattedValue;
    }

    /// <summary>
    /// Predicts the leader's next crossing as race time plus estimated lap time, then checks it
    /// against the same window as IsExpectedV2.
    /// </summary>
    private bool IsExpectedV1(CompetitorInfo leader)
    {
        // No prediction is made with a zero advance, an unseen leader, no completed lap, or an
        // estimated lap under 5 seconds.
        if (leader == null || _advance == TimeStamp.Zero || !leader.Seen || leader.AdjustedLaps < 1 || leader.EstimatedLaptime < TimeStamp.FromSeconds(5))
        {
            return false;
        }

        var currentTime = new TimeStamp(CalculateOffsetDuration(_lastPublishedSessionTime ?? TimeSpan.Zero));
        var at = leader.RaceTime.Add(leader.EstimatedLaptime);
        var isWithin = (at >= currentTime.Add(Math.Max((leader.EstimatedLaptime / 3).DoubleValue, 5) * -1) && at <= currentTime.Add(_advance));

        _logger.DebugFormat($"expected: {isWithin},  leader expected: {at}, current time: {currentTime}");

        return isWithin;
    }

    /// <summary>
    /// The leader counts as expected when the predicted next crossing falls between the larger of a
    /// third of the estimated lap and 5 seconds before now, and the advance after now. For example,
    /// a 90 s estimated lap opens the window 30 s back.
    /// </summary>
    private bool IsExpectedV2(CompetitorInfo leader)
    {
        if (leader == null || _advance == TimeStamp.Zero  || !leader.Seen ||leader.AdjustedLaps < 1 || leader.EstimatedLaptime < TimeStamp.FromSeconds(5))
        {
            return false;
        }

        var currentTime = new TimeStamp(CalculateOffsetDuration(_lastPublishedSessionTime ?? TimeSpan.Zero));
        var at =  CalculateOffsetDuration(leader.LastLapTimestamp + leader.EstimatedLaptime);
        var isWithin = (at >= currentTime.Add(Math.Max((leader.EstimatedLaptime / 3).DoubleValue, 5) * -1) && at <= currentTime.Add(_advance));

        _logger.DebugFormat($"expected: {isWithin},  leader expected: {at}, current time: {currentTime}");

        return isWithin;
    }

    /// <summary>
    /// Turns a timing timestamp into session time by measuring from the start timestamp and taking
    /// off the resume offset; it gives zero when no start timestamp is known.
    /// </summary>
    private TimeStamp CalculateOffsetDuration(TimeStamp timestamp)
    {
        var duration = SessionStartTimestamp.HasValue ? timestamp.Subtract(SessionStartTimestamp.Value) : TimeStamp.Zero;
        return (_resumeOffset != null)
            ? duration.Subtract(_resumeOffset.Value)
            : duration;
    }

    private TimeSpan CalculateOffsetDuration(TimeSpan time)
    {
        return (_resumeOffset != null)
            ? time.Subtract(_resumeOffset.Value)
            : time;
    }

    /// <summary>
    /// While paused, the time spent since the pause, rounded to whole seconds, is taken back off,
    /// so the display holds. For example, paused at 10:00 and now 10:30 after start, a time of
    /// 10:30.4 gives 10:00.4.
    /// </summary>
    private TimeSpan CalculateOffsetTime(TimeSpan time, DateTime now)
    {
        if (Paused && _pauseTime != null)
        {
            if (SessionStartTime != null)
            {
                var sessionTimeOnPause = TimeSpan.FromSeconds(Math.Round((now - SessionStartTime.Value).TotalSeconds));
                var diff = sessionTimeOnPause - _pauseTime.Value;
                return time.Subtract(diff);
            }
        }

        return (_resumeOffset != null)
            ? time.Subtract(_resumeOffset.Value)
            : time;
    }

    /// <summary>
    /// The current result becomes the previous one only when it already had laps and either nothing
    /// was stored or the new result's top lap count is higher. A null result clears the previous
    /// snapshot.
    /// </summary>
    public void SetCurrentResult(CurrentResult? currentResult, RaceState raceState)
    {
        var firstTime = _currentResult == null;

        if (currentResult == null)
        {
            _previousLapResult = null;
        }
        else
        {
            var maxv = currentResult.Value.Result.Select(x => x.AdjustedLaps).OrderByDescending(x => x).FirstOrDefault();
            var maxc = _currentResult?.Result.Select(x => x.AdjustedLaps).OrderByDescending(x => x).FirstOrDefault() ?? 0;

            if (maxc > 0)
            {
                if (_previousLapResult == null || maxv > maxc)
                {
                    _previousLapResult = _currentResult;
                }
            }
        }

        _currentResult = currentResult;
        _raceState = raceState;

        var leaderText = string.Empty;

        var leader = _currentResult?.Result?.FirstOrDefault(x => x != null);

        if (leader != null)
        {
            leaderText =
                $"{leader.CompetitorNumber} lap:{leader.AdjustedLaps} rt:{leader.RaceTime}, ts:{leader.LastLapTimestamp}, ll:{leader.LastLaptime}, plt: {leader.PrevLaptime}, bl: {leader.BestLaptime}";
        }

        _logger.DebugFormat($"SetCR: leader:{leaderText}");

        // While paused, results are stored without publishing, except the first one so that an
        // initial duration still appears.
        if (!Paused || firstTime)
        {
            UpdateSessionDuration(_time.Now);
        }
    }

    public DateTime? SessionStartTime { get; private set; }
    public DateTime? SessionEndTime { get; private set; }
    public TimeStamp? SessionStartTimestamp { get; private set; }
    public TimerMode Mode { get; private set; }
    public TimerEndMode EndMode { get; private set; }

    public IObservable<Duration> RemainingDuration
    {
        get { return _remainingDurationSubject; }
    }

    public IObservable<RaceTimeArgs> SessionTime
    {
        get { return _sessionTimeSubject; }
    }

    public IObservable<Unit> SessionEnded
    {
        get { return _sessionEndedSubject; }
    }

    public IObservable<TimeSpan> TimerPaused
    {
        get { return _timerPaused; }
    }

    public IObservable<Unit> TimerResumed
    {
        get { return _timerResumed; }
    }

    /// <summary>
    /// Whole days are folded into the hours, so 1 day 2 hours shows as 26:00:00; seven seconds
    /// shows as 0:07 and zero as 0:00.
    /// </summary>
    private static string FormatTime(TimeSpan time)
    {
        var hours = time.Hours + time.Days * 24;
        if (hours > 0)
        {
            return string.Format("{0}:{1:00}:{2:00}", hours, time.Minutes, time.Seconds);
        }

        if (time.Minutes > 0)
        {
            return string.Format("{0}:{1:00}", time.Minutes, time.Seconds);
        }

        if (time.Seconds > 0)
        {
            return string.Format("0:{0:00}", time.Seconds);
        }

        return "0:00";
    }

    /// <summary>
    /// Adds the plural S for every count but one, so 0 gives 0 LAPS.
    /// </summary>
    private static string FormatLaps(int lap)
    {
        return string.Format("{0} LAP{1}", lap, lap == 1 ? string.Empty : "S");
    }

    /// <summary>
    /// Stops only the interval timer; setting it to null lets a later start or resume create a new
    /// one.
    /// </summary>
    public void Dispose()
    {
        _timer?.SafeDispose();
        _timer = null;
    }

    /// <summary>
    /// Manual marks a start set by hand, which UpdateStartTimestamp keeps when an official start
    /// arrives later.
    /// </summary>
    public enum TimerMode
    {
        Manual,
        RaceTime
    }
}
