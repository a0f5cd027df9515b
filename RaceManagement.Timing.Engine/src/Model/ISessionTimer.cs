/*
 * Defines the Count direction and the contract for a session timer. A timer is initialized with a
 * duration and a Count. It is started from a wall-clock time plus a timestamp, or manually, then
 * paused and resumed, and finally stopped at an end time. While it runs it streams remaining
 * duration, session time, the session end and pause and resume events.
 */
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using System;
using System.Reactive;

namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// Direction of a duration count; Down is the zero default.
    /// </summary>
    public enum Count
    {
        Down,
        Up,
    }


    public interface ISessionTimer: IDisposable
    {
        void Start(DateTime startTime, TimeStamp timeStamp);
        /// <summary>
        /// Unlike Start, the timestamp here is nullable.
        /// </summary>
        void ManualStart(DateTime time, TimeStamp? timeStamp);
        void Reset();
        void Initialize(SessionDuration duration, Count durationDirection);
        DateTime? SessionStartTime { get; }
        DateTime? SessionEndTime { get; }
        TimeStamp? SessionStartTimestamp { get; }
        void UpdateStartTimestamp(DateTime startTime, TimeStamp timeStamp);
        void Stop(DateTime endTime);
        SessionTimer.TimerMode Mode { get; }
        SessionTimer.TimerEndMode EndMode { get; } 
        IObservable<Duration> RemainingDuration { get; }
        IObservable<RaceTimeArgs> SessionTime { get; }
        IObservable<Unit> SessionEnded { get; }
        IObservable<TimeSpan> TimerPaused { get; }
        IObservable<Unit> TimerResumed { get; }
        bool Paused { get; }
        bool IsStarted { get; }
        TimeSpan Pause();
        /// <summary>
        /// This overload pauses at a given session time; both overloads return a TimeSpan.
        /// </summary>
        TimeSpan Pause(TimeSpan sessionTime);
        void Resume(bool applyOffset);
        void SetAdvance(int advanceInSeconds);
        void SetToManual();
        void SwitchToManualEndMode();
        void SetDuration(SessionDuration duration, Count direction);
        void ShowRaceTime(bool show);
        /// <summary>
        /// Works from a run's start timestamp and returns a TimeStamp total.
        /// </summary>
        TimeStamp CalculateTotalRunTime(TimeStamp runStartTimestamp);
        void SetCurrentResult(CurrentResult? currentResult, RaceState raceState);
    }
}
