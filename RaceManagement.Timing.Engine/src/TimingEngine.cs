/*
 * Holds the timing engine's state and its reactive streams, and handles startup, reinitialization,
 * simulator passings, recovery of an unfinished session and splitting of passings. The constructor
 * only stores dependencies and picks a scheduler; nothing is loaded until Initialize runs, which
 * Start calls. Initialize reads transponders, settings, karts and the transponder map through a
 * short-lived read-only session, then connects the timing devices. Each Subject field is exposed
 * as a read-only IObservable property: the engine pushes values and consumers subscribe. Settings
 * changes are observed on the engine's scheduler, and SplitPassing changes race state only while
 * holding _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;
using Transponder = RaceManagement.Core.Model.Transponder;

namespace RaceManagement.Timing.Engine;

public partial class TimingEngine : ITimingEngine, IDisposable
{
    /// <summary>
    /// Keyed by an int; UnmappedCompetitors treats any competitor found among its values as already
    /// mapped, and a reinitialize clears it.
    /// </summary>
    private readonly Dictionary<int, RaceCompetitor> _competitorTransponderMap;
    private readonly IInstrumentation _instrumentation;
    /// <summary>
    /// Subscriptions made during Initialize; each entry is SafeDisposed when Initialize runs again
    /// with reinitialize set.
    /// </summary>
    private readonly List<IDisposable> _disposables = new();
    private readonly ILogger _logger;
    private readonly IMessenger _messenger;
    private readonly IPrintProcessor _printProcessor;
    private readonly IScheduler _scheduler;
    private readonly Subject<AuxInput> _auxInputAdded = new();
    private readonly Subject<AuxInput> _auxInputModified = new();
    /// <summary>
    /// Per-key queues of competitor entries; emptied when the engine is reinitialized.
    /// </summary>
    private readonly Dictionary<int, Queue<CompetitorQueueEntry>> _competitorQueue = new();
    private readonly Subject<int> _competitorQueueChanged = new();
    private readonly HashSet<int> _competitorsOnLastLap = [];
    private readonly HashSet<int> _competitorsSeenUnderRedFlag = [];
    private readonly Subject<Tuple<int, EventCompetitor, NumberDisplayMode>> _eventCompetitorChanged = new();
    private readonly IServiceLocator _serviceLocator;
    private readonly object _dbLock = new();
    private readonly Subject<Tuple<Session, RaceCompetitor, Kart, bool>> _kartAssigned = new();
    private readonly Subject<Tuple<Session, IReadOnlyCollection<Lap>, int>> _lapsChanged = new();
    /// <summary>
    /// Held by SplitPassing while it changes the race and persists the affected passings.
    /// </summary>
    private readonly object _lock = new();
    private readonly Subject<Unit> _mayHaveMissedPassings = new();
    private readonly Dictionary<int, string> _transponderNumberMap = new();
    private readonly Subject<Tuple<int, long>> _nextSessionCountdown = new();
    private readonly Subject<int> _noiseChanged = new();
    private readonly Subject<Tuple<Passing, bool>> _passingAdded = new();
    private readonly Subject<IEnumerable<Passing>> _passingsModified = new();
    private readonly Subject<Unit> _passingsCleared = new();
    private readonly Subject<Tuple<int, RaceState, bool>> _raceStateChanged = new();
    private readonly Subject<ResultChangeArgs> _resultsChanged = new();
    private readonly Subject<Tuple<int, Session, List<int>, bool>> _sessionChanged = new();
    private readonly List<int> _ignoredTransponders = [];
    private readonly Subject<int> _unknownTransponder = new();
    private IResolutionContext _resolutionContext;
    private readonly HashSet<int> _runningCompetitors = new();
    private readonly ITimingDevices _timingDevices;
    private readonly ISessionTimer _sessionTimer;
    /// <summary>
    /// Seeded with null, so a subscriber that arrives before any duration is set receives null
    /// first.
    /// </summary>
    private readonly BehaviorSubject<SessionDuration> _sessionDuration = new(null);
    /// <summary>
    /// Default configuration so subscribers always get a value; Initialize replaces it with one
    /// that carries the ClockStartMode from the loaded settings.
    /// </summary>
    private readonly BehaviorSubject<SessionTimingConfiguration> _sessionTimingConfiguration = new(new SessionTimingConfiguration
    {
        TrackId = 0,
        TrackName = "",
        ClockStartMode = ClockStartMode.StartRaceClockClicked,
        MinimumLaptime = null,
        StartLapNumber = 0,
    });
    private readonly Subject<SessionEvent> _sessionEventAdded = new();
    private readonly Subject<SessionEvent> _sessionEventUpdated = new();
    private readonly Subject<Tuple<int, int, DateTime, RaceStatus, string, bool, DateTime?>> _sessionStatusChanged = new();
    private readonly Dictionary<int, string> _teamDrivers = new();
    private readonly List<Passing> _tempPassings = [];
    private readonly Dictionary<int, Transponder> _transpondersByLongNumber = new();
    private readonly ICurrentTime _systemTime;
    private readonly Subject<TwoWayMessageNotification> _twoWayMessageReceived = new();
    private readonly Queue<RaceCompetitor> _unassignedCompetitors = new();
    private readonly Subject<TimingWarning> _warnings = new();
    /// <summary>
    /// Seeded with null until Initialize pushes the initial weather state.
    /// </summary>
    private readonly BehaviorSubject<Tuple<int, WeatherStatus, double?>> _weatherStatusChanged = new(null);
    private readonly ITimingSettings _settings;
    private readonly Subject<Unit> _arriveAndDriveSettingsChanged = new();
    /// <summary>
    /// Starts Disabled; Initialize moves it to Active only when the loaded arrive-and-drive
    /// settings are enabled.
    /// </summary>
    private readonly BehaviorSubject<ArriveAndDriveState> _arriveAndDriveStateChanged = new(ArriveAndDriveState.Disabled);
    private Dictionary<int, Kart> _karts = new();
    private bool _allFinished;
    private IDisposable _arriveAndDriveTimer;
    private ArriveAndDriveSettings _arriveAndDriveSettings;
    private ArriveAndDriveState _arriveAndDriveState;
    private WeatherStatus _currentWeatherStatus;
    private bool _disposed;
    private bool _forceNextArriveAndDriveSession;
    private bool _initialized;
    private int _lastIntermediatePrint;
    private Passing _lastLoadedPassing;
    /// <summary>
    /// Created lazily by MainSession; disposed and set to null on reinitialize so the next access
    /// resolves a fresh one.
    /// </summary>
    private ISession _nhSession;
    private IStatelessSession _passingSession;
    private RaceState _previousState;
    /// <summary>
    /// Set to Count.Down in the constructor; the RemainingDurationDirection setter changes it.
    /// </summary>
    private Count _remainingDurationDirection;
    private bool _resumeTimerOnNextPassing;
    private double? _trackTemp;
    private bool _yellowFlag;
    private bool _simulatorConnected;
    private Loop _simulatorLoop;

    /// <summary>
    /// serviceLocator is marked nullable but is dereferenced with the null-forgiving operator, so
    /// callers must pass a non-null instance or construction throws at CreateResolutionContext.
    /// </summary>
    public TimingEngine(IServiceLocator? serviceLocator,
        ITimingDevices timingDevices,
        IMessenger messenger,
        ILogger logger,
        IInstrumentation instrumentation,
        IPrintProcessor printProcessor,
        ITimingSettings settings,
        ISessionTimer sessionTimer,
        ICurrentTime systemTime,
        IScheduler? scheduler = null)
    {
        logger.Info("Initializing timing...");
        // Without an injected scheduler, an EventLoopScheduler runs every ObserveOn callback one
        // at a time on a single dedicated thread, and IsBackground keeps that thread from holding
        // the process open.
        _scheduler = scheduler ?? new EventLoopScheduler(a => new Thread(a)
        {
            Name = "Timing Engine Loop",
            IsBackground = true,
        });
        _serviceLocator = serviceLocator!;
        _timingDevices = timingDevices;
        // This resolution context lives as long as the engine and is where MainSession resolves
        // its ISession.
        _resolutionContext = serviceLocator!.CreateResolutionContext();
        _messenger = messenger;
        _logger = logger;
        _instrumentation = instrumentation;
        _printProcessor = printProcessor;
        _settings = settings;
        _sessionTimer = sessionTimer;
        _systemTime = systemTime;
        _remainingDurationDirection = Count.Down;
        _competitorTransponderMap = new Dictionary<int, RaceCompetitor>();
    }

    /// <summary>
    /// Resolves the session on first use and marks it read-only by default, so NHibernate does not
    /// track changes to entities it loads. A closed or disconnected session is only logged as a
    /// warning and is still returned.
    /// </summary>
    protected ISession MainSession
    {
        get
        {
            if (_nhSession == null)
            {
                _nhSession = _resolutionContext.Resolve<ISession>();
                _nhSession.DefaultReadOnly = true;
            }

            if (!_nhSession.IsOpen)
            {
                _logger.Warn("MainSession is not open");
            }

            if (!_nhSession.IsConnected)
            {
                _logger.Warn("MainSession is not connected");
            }

            return _nhSession;
        }
    }

    /// <summary>
    /// Runs once unless reinitialize is true. On a second run it first ends timing for the loaded
    /// event, clears all cached maps and sets, and disposes the sessions, subscriptions and timing
    /// devices. It then rebuilds everything in the same order as the first run.
    /// </summary>
    public void Initialize(bool reinitialize)
    {
        if (_initialized && !reinitialize)
        {
            return;
        }

        try
        {
            if (_initialized)
            {
                if (Race != null)
                {
                    // Timing for the current event is ended before any caches are cleared, so that
                    // step still sees the old state.
                    EndTimingForEvent(Race.Event.Id, false);
                }

                _tempPassings.Clear();
                _competitorQueue.Clear();
                _competitorTransponderMap.Clear();
                _competitorsOnLastLap.Clear();
                _competitorsSeenUnderRedFlag.Clear();
                _ignoredTransponders.Clear();
                _competitorQueue.Clear();
                _karts.Clear();
                _lastLoadedPassing = null;
                _previousState = RaceState.NotSet;
                _runningCompetitors.Clear();
                // The passing session is disposed only inside this branch, alongside the main
                // session.
                if (_nhSession != null)
                {
                    _nhSession.Dispose();
                    _nhSession = null;
                    _passingSession.SafeDispose();
                    _passingSession = null;
                }

                foreach (var disposable in _disposables)
                {
                    disposable.SafeDispose();
                }

                // The devices are disposed here and reconnected at the end of the load by
                // ConnectTimingDevices.
                _timingDevices.Dispose();
            }

            // Subscriptions are created before the data loads below, so values pushed during
            // loading reach them.
            InitializeSubscriptions();
            // This read-only session is scoped to the load and disposed afterwards; MainSession is
            // a separate session.
            using (var res = _serviceLocator.CreateResolutionContext())
            using (var db = res.Resolve<IReadOnlySession>())
            {
                _logger.Info("Loading Transponders...");
                LoadTransponders(db);
                _logger.Info("Done");
                _logger.Info("Loading Settings...");
                _settings.Load();
                // The _disposed check stops handling once the engine is disposed, and ObserveOn
                // moves the handler onto the engine thread whatever thread raised the change.
                _disposables.Add(_settings.SettingChanged
                    .Where(x => x.Item1 == TimingSettingKey.DisplayAdvance && !_disposed)
                    .ObserveOn(_scheduler)
                    .Subscribe(_ => { SetDisplayAdvance(); }));
                _disposables.Add(_settings.SettingChanged
                    .Where(x => x.Item1 == TimingSettingKey.ClockStartMode && !_disposed)
                    .ObserveOn(_scheduler)
                    .Subscribe(x => { ClockStartModeSettingChanged(x.Item2); }));
                _logger.Info("Done");

                // Pushes a configuration that reflects the ClockStartMode just loaded, replacing
                // the default seeded in the field.
                _sessionTimingConfiguration.OnNext(new SessionTimingConfiguration
                {
                    TrackId = 0,
                    TrackName = "",
                    ClockStartMode = _settings.ClockStartMode,
                    MinimumLaptime = null,
                    StartLapNumber = 0,
                });

                _logger.Info("Setting display advance...");
                SetDisplayAdvance();
                _logger.Info("Done");

                _logger.Info("Loading karts...");
                _karts = LoadKarts(db);
                _logger.Info("Done");

                _logger.Info("Loading TransponderMap");
                LoadTransponderMap(db);
                _logger.Info("Done");

                _arriveAndDriveSettings = GetArriveAndDriveSettings();
                SetArriveAndDriveState(_arriveAndDriveSettings.Enabled
                    ? ArriveAndDriveState.Active
                    : ArriveAndDriveState.Disabled);

                _logger.Info("Updaing weather states...");
                // Resets the weather to unknown with a dry track; the false argument is passed
                // through to UpdateWeatherStatus.
                UpdateWeatherStatus(new WeatherStatus
                {
                    Weather = Weather.Unknown,
                    Temperature = null,
                    TrackCondition = TrackCondition.Dry,
                }, false);

                _logger.Info("Initializing decoders...");
                ConnectTimingDevices();
            }

            // Set only when every step succeeds. Any exception is logged and swallowed, so after a
            // failed first run _initialized stays false and a later Start repeats the whole
            // sequence.
            _initialized = true;
        }
        catch (Exception e)
        {
            _logger.Error("Error initializing timing", e);
        }
    }

    /// <summary>
    /// Starting runs the first initialization, which connects the timing devices.
    /// </summary>
    public void Start()
    {
        // Calls Initialize with false, so calling Start more than once does nothing after a
        // successful start.
        Initialize(false);
    }

    /// <summary>
    /// Ends timing for the current event, which stops the decoders; with no event loaded the
    /// decoders are stopped directly.
    /// </summary>
    public void Stop()
    {
        EndTimingForEvent(Event?.Id ?? 0, true);
    }

    /// <summary>
    /// Throws while a real decoder is connected. Otherwise it finds a simulator loop that is both
    /// start and finish, or saves a new start/finish loop, and keeps it for AddSimulatedPassing.
    /// </summary>
    public void ConnectSimulator()
    {
        if (_timingDevices.HasConnectedDevice)
        {
            throw new Exception("Simulator cannot be used when the timing is connected to a decoder");
        }

        using (var tx = MainSession.BeginTransactionEx())
        {
            // All simulator loops are loaded first, and the start-and-finish filter runs in memory
            // on the loaded list.
            var simulatorLoop = MainSession.Query<Loop>()
                .Where(l => l.IsSimulator)
                .ToList()
                .FirstOrDefault(l => l.IsFinish && l.IsStart);

            if (simulatorLoop == null)
            {
                simulatorLoop = new Loop
                {
                    IsSimulator = true,
                    LoopType = LoopType.StartFinish,
                    Name = "Sim SF",
                    Sequence = 1,
                };
                MainSession.Save(simulatorLoop);
            }

            // The loop is kept and the connected flag is set only after the transaction commits.
            tx.Commit();
            _simulatorLoop = simulatorLoop;
        }

        _simulatorConnected = true;
    }

    public void DisconnectSimulator()
    {
        // Only clears the flag; the stored simulator loop is kept.
        _simulatorConnected = false;
    }

    /// <summary>
    /// Builds a PassingRecord on the simulator loop, tagged PassingSource.Simulator, and sends it
    /// through ProcessPassing. ConnectSimulator must have run first so _simulatorLoop is set. The
    /// timestamp's DoubleValue is passed along with the raw timestamp, and the current system time
    /// is used as the received time.
    /// </summary>
    public void AddSimulatedPassing(int transponder, RawTimeStamp timeStamp)
    {
        ProcessPassing(_simulatorLoop, new PassingRecord(
            _simulatorLoop,
            1,
            transponder,
            timeStamp,
            _systemTime.Now,
            0,
            0,
            false,
            true,
            false,
            timeStamp.DoubleValue,
            false,
            PassingSource.Simulator,
            0));
    }

    /// <summary>
    /// Reads the stored current-session record (id 1) and, if it points to a session that is
    /// neither Finished nor ResultConfirmed, reloads that race through SetRace. It then fetches
    /// missed laps in the background. Any failure is logged as a warning rather than thrown.
    /// </summary>
    public void CheckForCurrentSession()
    {
        try
        {
            Tuple<int, int> currentSession = null;
            using (var res = _serviceLocator.CreateResolutionContext())
            {
                using (var db = res.Resolve<IReadOnlySession>())
                {
                    var timingCurrentSession = db.Get<TimingCurrentSession>(1);
                    if (timingCurrentSession != null)
                    {
                        if (timingCurrentSession.CurrentSessionId.HasValue)
                        {
                            var session = db.Get<Session>(timingCurrentSession.CurrentSessionId.Value);
                            if (session != null && session.Status != RaceStatus.ResultConfirmed && session.Status != RaceStatus.Finished)
                            {
                                // Only the ids are kept, because the read-only session is disposed
                                // before SetRace runs.
                                currentSession = Tuple.Create(session.Event.Id, session.Id);
                            }
                        }
                    }
                }

                if (currentSession != null)
                {
                    _logger.Info("**** Recovering session " + currentSession.Item2);
                    SetRace(currentSession.Item1, currentSession.Item2, true,
                        s => _logger.Error("Error recovering session: " + s));

                    // Started on the thread pool without being awaited, so this method returns
                    // while missed laps are still being fetched.
                    _ = Task.Run(async () =>
                    {
                        await GetMissedLaps();
                    });
                }
            }
        }
        catch (Exception e)
        {
            _logger.Warn("Error checing for current timing session", e);
        }
    }

    /// <summary>
    /// Returns the active competitors whose Id matches no value in the transponder map. For
    /// example, with active competitors 1, 2 and 3 and only competitor 2 mapped, it returns 1 and
    /// 3. With no race loaded it returns an empty sequence.
    /// </summary>
    public IEnumerable<RaceCompetitor> UnmappedCompetitors()
    {
        return Race?.ActiveRaceCompetitors.Where(rc =>
            _competitorTransponderMap.Values.All(mc => mc.Id != rc.Id)).ToList() ?? Enumerable.Empty<RaceCompetitor>();
    }

    public IObservable<int> NoiseChanged => _noiseChanged;
    public IObservable<ResultChangeArgs> ResultsChanged => _resultsChanged;

    public IObservable<Tuple<int, int, DateTime, RaceStatus, string, bool, DateTime?>> SessionStatusChanged =>
        _sessionStatusChanged;

    public IObservable<int> UnknownTransponder => _unknownTransponder;
    public IObservable<Unit> PassingsCleared => _passingsCleared;
    public IObservable<Tuple<Passing, bool>> PassingAdded => _passingAdded;
    public IObservable<Tuple<Session, IReadOnlyCollection<Lap>, int>> LapsChanged => _lapsChanged;
    public IObservable<IEnumerable<Passing>> PassingsModified => _passingsModified;
    public IObservable<AuxInput> AuxInputAdded => _auxInputAdded;
    public IObservable<AuxInput> AuxInputModified => _auxInputModified;
    public IObservable<SessionEvent> SessionEventAdded => _sessionEventAdded;
    public IObservable<SessionEvent> SessionEventUpdated => _sessionEventUpdated;
    public IObservable<TwoWayMessageNotification> TwoWayMessageReceived => _twoWayMessageReceived;
    public IObservable<Tuple<int, Session, List<int>, bool>> SessionChanged => _sessionChanged;
    public IObservable<Tuple<int, RaceState, bool>> RaceStateChanged => _raceStateChanged;
    public IObservable<Duration> RemainingDurationChanged => _sessionTimer.RemainingDuration;
    public IObservable<Tuple<int, long>> NextSessionCountdown => _nextSessionCountdown;
    public IObservable<TimingWarning> Warnings => _warnings;
    public IObservable<Tuple<Session, RaceCompetitor, Kart, bool>> KartAssigned => _kartAssigned;

    /// <summary>
    /// Setting the direction immediately re-sends the current Duration to the session timer, so the
    /// countdown or count-up switches at once.
    /// </summary>
    public Count RemainingDurationDirection
    {
        get => _remainingDurationDirection;
        set
        {
            _remainingDurationDirection = value;
            _sessionTimer.SetDuration(Duration, value);
        }
    }

    public IObservable<SessionDuration> SessionDurationChanged => _sessionDuration;

    public IObservable<SessionTimingConfiguration> SessionTimingConfigurationChanged => _sessionTimingConfiguration;
    public SessionDuration? Duration { get; private set; }
    public IObservable<RaceTimeArgs> RaceTime => _sessionTimer.SessionTime;
    public IObservable<Tuple<int, EventCompetitor, NumberDisplayMode>> EventCompetitorChanged => _eventCompetitorChanged;
    public IObservable<TimeSpan> SessionTimerPaused => _sessionTimer.TimerPaused;
    public IObservable<Unit> SessionTimerResumed => _sessionTimer.TimerResumed;
    public IObservable<Tuple<int, WeatherStatus, double?>> WeatherStatusChanged => _weatherStatusChanged;
    public IObservable<int> CompetitorQueueChanged => _competitorQueueChanged;
    /// <summary>
    /// Always false here; connection state is reported by the timing devices, for example through
    /// HasConnectedDevice.
    /// </summary>
    public bool IsConnected => false;
    public bool IsLastLap { get; private set; }
    public int NumberOfSplits => _timingDevices.NumberOfSplits;
    public bool HasPitLoop => _timingDevices.HasPitLoop;

    /// <summary>
    /// Looks up the passing by id in the loaded race. It returns silently when there is no race or
    /// the id is unknown.
    /// </summary>
    public void SplitPassing(long passingId, int numberOfLaps)
    {
        using (_instrumentation.Instrument())
        {
            var passing = Race?.GetPassing(passingId);
            if (passing == null)
            {
                return;
            }

            SplitPassing(passing, numberOfLaps);
        }
    }
    
    /// <summary>
    /// Under _lock, asks the race to split the passing into the given number of laps. Changed
    /// passings are persisted only when an event is loaded, and laps are announced only when some
    /// changed. Results-changed is raised after the lock is released, even when no race is loaded.
    /// </summary>
    public void SplitPassing(Passing passing, int numberOfLaps)
    {
        using (_instrumentation.Instrument())
        {
            lock (_lock)
            {
                if (Race != null)
                {
                    var (updatedPassings, _, updatedLaps) = Race.SplitPassing(passing, numberOfLaps);
                
                    if (Event != null)
                    {
                        // Changed passings with an Id above zero go in the first argument and
                        // those with Id zero go in the second.
                        UpdatePassings(
                            updatedPassings.Where(p => p.Id > 0).ToList(),
                            updatedPassings.Where(p => p.Id == 0).ToList());
                    }
                
                    if (updatedLaps.Any())
                    {
                        NotifyLapsChanged(updatedLaps);
                    }
                }
            }
        
            // Raised outside the lock, so subscribers that call back into the engine do not run
            // while _lock is held.
            OnResultsChanged();
        }
    }
}
