/*
 * Declares the timing engine contract as observable streams plus operations. Subscribers get
 * change streams for passings, laps, session status, race state, durations, weather, karts and
 * messages. Callers drive the race through the operations: race control and flags, passing edits,
 * competitor, transponder and kart mapping, session timer pause and resume, arrive-and-drive runs,
 * decoders and a simulator. Most race-control calls take a session id and return a bool. The
 * interface is partial and extends IDisposable, so implementations must release their resources on
 * dispose.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Reports.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Timing.Engine.Model;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;

namespace RaceManagement.Timing.Engine
{
    public partial interface ITimingEngine: IDisposable
    {
        IObservable<int> NoiseChanged { get; }
        IObservable<ResultChangeArgs> ResultsChanged { get; }
        IObservable<Duration> RemainingDurationChanged { get; }
        /// <summary>
        /// Settable direction of the remaining-duration count, using the Count enum's Down or Up;
        /// UpdateSessionDuration can also change it through its optional direction argument.
        /// </summary>
        Count RemainingDurationDirection { get; set; }
        IObservable<Tuple<int, long>> NextSessionCountdown { get; }
        /// <summary>
        /// Positional seven-item tuple; the last item is a nullable DateTime, so subscribers must
        /// handle it being null.
        /// </summary>
        IObservable<Tuple<int, int, DateTime, RaceStatus, string, bool, DateTime?>> SessionStatusChanged { get; }
        IObservable<int> UnknownTransponder { get; }
        IObservable<Unit> PassingsCleared { get; }
        /// <summary>
        /// Each added Passing comes paired with a bool flag that subscribers receive alongside it.
        /// </summary>
        IObservable<Tuple<Passing, bool>> PassingAdded { get; }
        IObservable<IEnumerable<Passing>> PassingsModified { get; }
        /// <summary>
        /// Carries the session, a read-only collection of its laps and an int.
        /// </summary>
        IObservable<Tuple<Session, IReadOnlyCollection<Lap>, int>> LapsChanged { get; }
        IObservable<AuxInput> AuxInputAdded { get; }
        IObservable<AuxInput> AuxInputModified { get; }
        IObservable<SessionEvent> SessionEventAdded { get; }
        IObservable<SessionEvent> SessionEventUpdated { get; }
        IObservable<Tuple<int, Session, List<int>, bool>> SessionChanged { get; }
        /// <summary>
        /// RaceState values come from the RaceState enum, from NotSet through RedFlagFalseStart.
        /// </summary>
        IObservable<Tuple<int, RaceState, bool>> RaceStateChanged { get; }
        IObservable<SessionDuration> SessionDurationChanged { get; }
        IObservable<RaceTimeArgs> RaceTime { get; }
        IObservable<Tuple<int, EventCompetitor, NumberDisplayMode>> EventCompetitorChanged { get; }
        /// <summary>
        /// Pause events carry a TimeSpan, the same type that PauseRaceTimer returns.
        /// </summary>
        IObservable<TimeSpan> SessionTimerPaused { get; }
        IObservable<Unit> SessionTimerResumed { get; }
        IObservable<TimingWarning> Warnings { get; }
        IObservable<Tuple<int, WeatherStatus, double?>> WeatherStatusChanged { get; }
        IObservable<Unit> MayHaveMissedPassings { get; }
        IObservable<int> CompetitorQueueChanged { get; }
        IObservable<TwoWayMessageNotification> TwoWayMessageReceived { get; }
        /// <summary>
        /// A single method covers both first setup and re-setup, chosen by the reinitialize flag.
        /// </summary>
        void Initialize(bool reinitialize);

        IEnumerable<RaceCompetitor> UnmappedCompetitors();

        bool IsConnected { get; }

        bool IsLastLap { get; }

        RaceState CurrentRaceState { get; }
        Event Event { get; set; }
        Session Race { get; }
        DateTime RaceStartTime { get; }
        SessionDuration Duration { get; }

        IObservable<Tuple<Session, RaceCompetitor, Kart, bool>> KartAssigned { get; }
        IObservable<SessionTimingConfiguration> SessionTimingConfigurationChanged {get;}

        bool PublishLiveResults { get; set; }

        /// <summary>
        /// Overloaded to take either a passing id or the Passing itself, together with the number
        /// of laps to split into.
        /// </summary>
        void SplitPassing(long passingId, int numberOfLaps);
        void SplitPassing(Passing passing, int numberOfLaps);
        /// <summary>
        /// resetClock tells the engine whether to reset the race clock as part of the false start;
        /// the bool result reports success.
        /// </summary>
        bool FalseStart(int sessionId, bool resetClock);
        bool SetFirstPassing(int sessionId, long passingId);
        bool SetFirstFinisher(int sessionId, long passingId);
        /// <summary>
        /// Bulk status change, overloaded for passing ids or Passing objects.
        /// </summary>
        void SetPassingState(IEnumerable<long> passingIds, PassingStatus newStatus);
        void SetPassingState(IEnumerable<Passing> passings, PassingStatus newStatus);
        void DisallowLapTimes(IEnumerable<long> passingIds);
        void AllowLapTimes(IEnumerable<long> passingIds);
        bool CancelChequeredFlag(int sessionId);

        bool StartRace(int sessionId);
        bool EndTimingForEvent(int eventId, bool forceStopDecoder);
        bool AllCompetitorsFinished(int sessionId);
        /// <summary>
        /// timeStamp defaults to null when omitted.
        /// </summary>
        bool StartRaceClock(int sessionId, RawTimeStamp? timeStamp = null);
        bool ResetRaceClock(int sessionId);
        bool EndRace(int sessionId);
        bool RedFlag(int sessionId);
        bool StartYellowFlag(int sessionId);
        bool EndYellowFlag(int sessionId);

        /// <summary>
        /// Failures are reported as text through errorCallback rather than by exception.
        /// </summary>
        Session SelectNextRace(Action<string> errorCallback);
        bool SetRace(int eventId, int raceId, Action<string> errorCallback);

        bool IgnoreTransponder(int sessionId, int transponderId);
        void AddCompetitorKartMapping(int raceCompetitorId, int[] assignedKartIds);
        void AssignKartFromTxMap(int sessionId, int raceCompetitorId, string kartNumber);
        void SwitchCompetitor(int raceCompetitorIdToUnassign, int eventCompetitorIdToAssignTo);
        /// <summary>
        /// kartId and bookedSessionId are optional and default to null; useForRestOfevent decides
        /// whether the mapping applies beyond this session.
        /// </summary>
        RaceCompetitor AddCompetitorMapping(int sessionId, int eventCompetitorId, int transponderId, bool useForRestOfevent, int? kartId = null, int? bookedSessionId = null);

        bool AssignPhotocellPassing(int sessionId, long auxInputId, int raceCompetitorId);
        bool DiscardPhotocellPassing(int sessionId, long auxInputId);

        bool UpdateSessionDuration(int sessionId, SessionDuration duration, Count? direction = null);
        void SetRaceTimeVisibility(bool showRaceTimer);
        void RollbackToLap(int sessionId, int lapNumber, PassingStatus rolledBackLapStatus);
        void ChangeSessionType(SessionTypeBase sessionType);
        /// <summary>
        /// Second overload takes an explicit session time; both return a TimeSpan, like
        /// ISessionTimer.Pause.
        /// </summary>
        TimeSpan PauseRaceTimer(int sessionId);
        TimeSpan PauseRaceTimer(int sessionId, TimeSpan sessionTime);
        void ResumeRaceTimer(int sessionId);

        int? GetNumberOfLapsForEventCompetitor(int id);
        void UpdateWeatherStatus(WeatherStatus status);
        string GetTeamDriver(int raceCompetitorId);
        void SetTeamDriver(int raceCompetitorId, string driverName);
        /// <summary>
        /// Nullable, so callers must handle no result yet.
        /// </summary>
        CurrentResult? LatestResult { get; }

        Duration CurrentDuration { get; }

        /// <summary>
        /// Returns a positional tuple of a bool, a string and an int; a parameterless overload
        /// appears further down.
        /// </summary>
        Tuple<bool, string, int> StartArriveAndDrive(int eventId);
        IObservable<ArriveAndDriveState> ArriveAndDriveStateChanged { get; }
        IObservable<Unit> ArriveAndDriveSettingsChanged { get; }
        ArriveAndDriveSettings GetArriveAndDriveSettings();
        void SaveArriveAndDriveSettings(ArriveAndDriveSettings settings);
        void StartArriveAndDrive();
        void StopArriveAndDrive();
        bool EndRun(int sessionId, int raceCompetitorId, bool printCompetitorResult);
        Task GetMissedLaps();

        void UnassignTransponder(int raceCompetitorId, int transponder);

        void UnassignKart(int sessionId, int raceCompetitorId, bool unassignLaps);

        RaceCompetitorStatus GetCompetitorStatus(int raceCompetitorId);
        bool SetCompetitorStatus(int raceCompetitorId, RaceCompetitorStatus status);

        int GetTransponder(int raceCompetitorId);
        /// <summary>
        /// existingCompetitor is an out parameter that receives a RaceCompetitor alongside the bool
        /// result.
        /// </summary>
        bool CanMapTransponder(int raceCompetitorId, int transponder, out RaceCompetitor existingCompetitor);
        void AddCompetitorToQueue(int eventId, int eventCompetitorId, int bookedSessionId);
        IEnumerable<CompetitorQueueEntry> GetCompetitorQueue(int eventId);

        void UpdateRunDuration(int sessionId, int raceCompetitorId, SessionDuration duration);

        int NumberOfSplits { get; }
        int GetNumberOfSectors();

        void TyresAssigned(int sessionId, int raceCompetitorId, TyreType tyreType);
        bool HasPitLoop { get; }
        void CheckForCurrentSession();

        void RestartDecoders();
        void StartDecoders();
        void StartNextArriveAndDriveRun(int eventId);

        /// <summary>
        /// params lets callers pass any number of event types, including none.
        /// </summary>
        IEnumerable<SessionEvent> GetSessionEventsForCurrentSession(params SessionEventType[] eventTypes);

        /// <summary>
        /// Asynchronous; the named tuple reports success and the id of the passing, and
        /// raceCompetitorId and timestamp may be null.
        /// </summary>
        Task<(bool success, long passingId)> AddManualPassing(int sessionId, int? raceCompetitorId, RawTimeStamp? timestamp = null);

        void AssignLap(int sessionId, long lapPassingId, int raceCompetitorId);
        void DeletePassing(int sessionId, long passingId);
        void UpdateManualPassingTimestamp(int sessionId, int raceCompetitorId, long lapPassingId, RawTimeStamp timeStamp);
        
        /// <summary>
        /// Simulator connection, used with AddSimulatedPassing to feed passings by transponder and
        /// raw timestamp.
        /// </summary>
        void ConnectSimulator();
        void DisconnectSimulator();
        void AddSimulatedPassing(int transponder, RawTimeStamp rawTimeStamp);
        /// <summary>
        /// trackId, minLaptime and startLapNumber are nullable, while clockStartMode is always
        /// required.
        /// </summary>
        void UpdateSessionTimingConfiguration(int? trackId, ClockStartMode clockStartMode, TimeStamp? minLaptime, int? startLapNumber);
    }
}
