/*
 * Publishes live timing results to a web endpoint by listening to the timing engine's observables
 * and storing the latest session, duration, weather, race-time and clock-offset state in fields.
 * Start opens logging, launches a long-running publish loop under a fresh cancellation token and
 * subscribes to the engine. Stop cancels that token and disposes every subscription, so a later
 * Start subscribes again. Engine notifications are moved onto one background event-loop thread, so
 * their handlers run one at a time, while the SNTP timer runs outside it. A session change also
 * queries the database for the next scheduled session and any break before it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Linq;
using Newtonsoft.Json;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Serialization.Newtonsoft;
using RaceManagement.Core;
using ObriNo.Core.Data;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Displays
{
using ObriNo.Core;

    using ObriNo.Core.Model;
    using RaceManagement.Core.Data.NHibernate;
    using RaceManagement.Core.Infrastructure;
    using RaceManagement.Core.Model;
    using RaceManagement.Core.Model.Display;
    using RaceManagement.Timing.Engine;
    using RaceManagement.Timing.Engine.Model;

    public partial class ResultsWebPublisher : IResultsWebPublisher, IDisposable
	{
	
		private readonly AutoResetEvent _publishTrigger = new AutoResetEvent(false);

		private readonly IDisplayManager _displayManager;
		private Duration _remainingDuration;
		/// <summary>
		/// Holds the clock offset (local UTC minus SNTP time), a string and the IP address returned
		/// with the SNTP reply, and the SNTP time itself.
		/// </summary>
		private Tuple<TimeSpan, string, IPAddress, DateTime> _sntpSync;
		private readonly Subject<string> _lastError = new Subject<string>();
		private readonly Subject<string> _lastWarning = new Subject<string>();
		private readonly ILogger _logger;
		/// <summary>
		/// Starts at Disabled and replays the latest state to each new subscriber of State.
		/// </summary>
		private readonly BehaviorSubject<DisplayState> _stateChanged = new BehaviorSubject<DisplayState>(DisplayState.Disabled);
		/// <summary>
		/// An empty list means not subscribed: InitializeSubscriptions only subscribes when it is
		/// empty, and Stop clears it.
		/// </summary>
		private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
		private readonly object _lock = new object();
		/// <summary>
		/// The single thread on which the engine notification handlers run, in arrival order.
		/// </summary>
		private readonly EventLoopScheduler _scheduler;
		private readonly SntpClient _sntpClient;
		private readonly ITimingSettings _timingSettings;
		private readonly IServiceLocator _serviceLocator;
		private readonly ITimingEngine _timingEngine;
		private readonly JsonSerializer _serializer;
		private string _logDir;
		private int _logSequenceNumber;
		private bool _logEnabled;
		private CancellationTokenSource _publishTaskCancellationSource;
		/// <summary>
		/// Name of the next session, its estimated start time and any break before it; null until
		/// found or when the lookup fails.
		/// </summary>
		private Tuple<string, DateTime?, Break> _nextSession;
		private int _errorCount;
		private HttpClient _httpClient;
		private string _webPublisherUrl;
		private int _currentSessionId;
		private int _currentEventId;
		private int _sequenceNumber;
		private int _numberOfSplits;
		private int _receivedMessageSequenceNumber = 0;
		private bool _sending;
		private bool _showStops;
		private string _currentSessionType;
		private double? _trackTemp;
		private bool _isCurrentSessionARace;
		private bool _isTeamEvent;
	    private string _currentSessionName;
	    private TimeSpan? _totalElapsedRaceTime;
	    private TimeSpan? _totalSessionRunningTime;
	    private bool _eflagEnabled;
	    private SessionDuration _duration;
		private LiveResult _lastPublishedResult;
		private LiveResult _lastReceivedResult;
		private bool _forceSend;

		public ResultsWebPublisher(ITimingEngine timingEngine, ILogger logger, IDisplayManager displayManager, ITimingSettings timingSettings, IServiceLocator serviceLocator)
		{
		    _timingEngine = timingEngine;
		    _logger = logger;
		    _displayManager = displayManager;
		    _timingSettings = timingSettings;
		    _serviceLocator = serviceLocator;
			// Uses the comma-separated TimeServers app setting when present, otherwise the
			// TimeServers list; entries are not trimmed, so spaces after commas stay part of the
			// names.
			_sntpClient = new SntpClient(string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["TimeServers"]) ? TimeServers : ConfigurationManager.AppSettings["TimeServers"].Split(','));
		    _scheduler = new EventLoopScheduler(a => new Thread(a) {Name = "WebPublisher Loop", IsBackground = true});
		    // Null properties are left out of the JSON, and the converters control how the
		    // timestamp types are written.
		    _serializer = new JsonSerializer {NullValueHandling = NullValueHandling.Ignore};
		    _serializer.Converters.Add(new TimeStampJsonConverter());
		    _serializer.Converters.Add(new NullableTimeStampJsonConverter());
		    _serializer.Converters.Add(new RawTimeStampJsonConverter());
		    _serializer.Converters.Add(new NullableRawTimeStampJsonConverter());
            
		}

	    private bool Enabled { get; set; }

	    #region IDisplayPublisher Implementation

		public IObservable<DisplayState> State { get { return _stateChanged; } }
		public IObservable<string> LastError { get { return _lastError; } }
		public IObservable<string> LastWarning { get { return _lastWarning; } }

 

		#endregion

		#region IDisposable Implementation

		public void Dispose()
		{
			Stop();
		}

		#endregion

		#region IResultsWebPublisher Implementation

		public void Start(string logDirectory)
		{
			_logger.Info(@"Starting WebPublisher V2");
			InitializeLogging(logDirectory);
			// Cancels any loop left from an earlier Start before a new token source replaces it.
			_publishTaskCancellationSource?.Cancel();
			_publishTaskCancellationSource = new CancellationTokenSource();
			// The lambda reads the field when it runs, so it gets the token source created just
			// above, which Stop or a later Start cancels.
			Task.Factory.StartNew(async _ => await PublishLoop(_publishTaskCancellationSource.Token), _publishTaskCancellationSource.Token, TaskCreationOptions.LongRunning);
			InitializeSubscriptions();
		    Enabled = true;
		}

		public void Stop()
		{
		    Enabled = false;
			_publishTaskCancellationSource?.Cancel();
			_subscriptions.ForEach(d=>d.Dispose());
			_subscriptions.Clear();
		}

		public string ServerUrl {
			get { return string.IsNullOrWhiteSpace(UrlOverride)
				? _webPublisherUrl
				: UrlOverride; }
		}

		public string UrlOverride { get; set; }

		#endregion

		private void InitializeSubscriptions()
		{
			if (_subscriptions.Count == 0)
			{
				_subscriptions.Add(_timingEngine.RemainingDurationChanged.ObserveOn(_scheduler).Subscribe(x => OnRemainingDurationChanged(x)));
				// CombineLatest emits only after both sources have produced a value, so race state
				// is seeded with a NotSet tuple to let results through before any race state
				// arrives; each result carries the latest tuple's third item.
				_subscriptions.Add(_timingEngine.ResultsChanged.CombineLatest(_timingEngine.RaceStateChanged.StartWith(new Tuple<int, RaceState, bool>(0, RaceState.NotSet, false)), (r, s) => new {res = r.Result, sts = r.State, yf = s.Item3}).ObserveOn(_scheduler).Subscribe(m => OnResultChanged(m.res, m.sts, m.yf)));
				_subscriptions.Add(_timingEngine.SessionChanged.ObserveOn(_scheduler).Subscribe(x=>OnSessionChanged(x.Item2)));
				_subscriptions.Add(_timingEngine.SessionDurationChanged.ObserveOn(_scheduler).Subscribe(OnDurationChanged));
				_subscriptions.Add(_timingEngine.RaceTime.ObserveOn(_scheduler).Subscribe(t =>
				{
					_totalElapsedRaceTime = t.TotalElapsedTime;
					_totalSessionRunningTime = t.ElapsedRunningTime;
				}));
				// The session filter runs before ObserveOn, on the source's thread, and drops
				// weather for any session other than the current one.
				_subscriptions.Add(_timingEngine.WeatherStatusChanged
                    .Where(x => x.Item1 == _currentSessionId)
                    .ObserveOn(_scheduler)
                    .Subscribe(t => OnWeatherChanged(t.Item2, t.Item3)));
				// Fires at once and then every three minutes on the timer's own thread, not on
				// _scheduler; failures are caught inside CalculateSntpTimeOffset.
				_subscriptions.Add(Observable.Timer(TimeSpan.Zero, TimeSpan.FromMinutes(3)).Subscribe(async x => { await CalculateSntpTimeOffset(); }));

                var dnd = _displayManager.Displays.FirstOrDefault(d => d.Item1.Name == "Driver Notification");
                if (dnd != null) {
                    // Copies the display's Enabled flag each time its non-null state changes;
                    // without such a display, _eflagEnabled keeps its current value.
                    _subscriptions.Add(dnd.Item2.State.Where(s => s != null).DistinctUntilChanged().Subscribe(_ => _eflagEnabled = dnd.Item2.Enabled));
                }

				_timingSettings.Load();
				_numberOfSplits = _timingEngine.NumberOfSplits;
			    _showStops = _timingEngine.HasPitLoop;
			    _stateChanged.OnNext(DisplayState.Connected);
			}
		}

		private void OnRemainingDurationChanged(Duration dur)
		{
			// Only a change in ShowRaceTime forces an immediate publish; other remaining-duration
			// updates are just stored.
			_forceSend = _remainingDuration.ShowRaceTime != dur.ShowRaceTime;
			_remainingDuration = dur;
			if (_forceSend)
			{
				Publish();
			}
		}

		private void OnWeatherChanged(WeatherStatus weather, double? trackTemp)
		{
		    // Every weather update for the current session publishes at once; the weather status
		    // itself is not stored.
		    _trackTemp = trackTemp;
		    Publish();
		}

        private async Task CalculateSntpTimeOffset()
		{
			try
			{
				var result = await _sntpClient.BeginGetDate();
				var now = DateTime.UtcNow;
				// Both times are truncated to whole milliseconds before subtracting, e.g. local
				// 12:00:00.7509 and SNTP 12:00:00.5001 give +250 ms, meaning the local clock is
				// ahead.
				var offset = TimeSpan.FromMilliseconds(now.Ticks / TimeSpan.TicksPerMillisecond - result.Item1.Ticks / TimeSpan.TicksPerMillisecond);
				_sntpSync = new Tuple<TimeSpan, string, IPAddress, DateTime>(offset, result.Item3, result.Item2, result.Item1);
				_logger.Debug(string.Format(@"sntp time sync: system time: {0:o}, sntp time: {1:o}, offset: {2}, time server: {3} ({4})", now, result.Item1, _sntpSync.Item1, result.Item2, result.Item3));
			}
			catch (Exception e)
			{
				// The previous _sntpSync stays in place when a sync fails.
				_logger.Warn("Unable to get sntp time", e);
			}
		}

		protected void OnSessionChanged(Session session)
		{
			try 
			{
				// Repeat notifications for the current session are ignored, so this state is only
				// rebuilt on a real switch.
				if (session != null && _currentSessionId != session.Id)
				{
				    _currentEventId = session.Event.Id;
					// Set before the later steps, so if one of them throws, a repeat notification
					// for this session will not run them again.
					_currentSessionId = session.Id;
				    _currentSessionName = session.Name;
				    _currentSessionType = session.SessionType.GetType().Name;
					_isCurrentSessionARace = session.SessionType.IsRace;
				    _webPublisherUrl = session.Event.Promoter.WebPublishUri;
				    _isTeamEvent = session.Event.IsTeamEvent;

					lock (_lock)
					{
						// Drops a cached result from another session so it is not reused for the
						// new one.
						if (_lastReceivedResult != null && _lastReceivedResult.SessionId != session.Id)
							_lastReceivedResult = null;
					}

					FindNextSession(session.Event.Id, session.Id);

					Interlocked.Exchange(ref _sequenceNumber, 0);
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error Handling session changed", e);
			}
		}

		private void FindNextSession(int eventId, int sessionId)
		{
			// Reset first so a failed lookup leaves no stale next-session data.
			_nextSession = null;

			try
			{
				using (var resolutionContext = _serviceLocator.CreateResolutionContext())
				using (var session = resolutionContext.Resolve<IReadOnlySession>())
				{
					Event evt = null;
					Session ses = null;

					// Sessions of this event, skipping deleted events, in scheduled order and then
					// by number; this order decides which not-started session is taken below.
					var results = session.QueryOver(() => ses)
						.JoinAlias(() => ses.Event, () => evt).Where(() => evt.IsDeleted == false).Where(() => evt.Id == eventId)
						.OrderBy(() => ses.ScheduledStartTime).Asc
						.ThenBy(() => ses.Number).Asc
						.List();

					var currentSession = results.FirstOrDefault(s => s.Id == sessionId);
					// The last run session is any other session whose status is not NotStarted, taken
					// latest by scheduled time and then by number.
					var lastRunSession = results.Where(s => s.Id != sessionId && s.Status != RaceStatus.NotStarted)
												.OrderByDescending(s => s.ScheduledStartTime)
												.ThenByDescending(s => s.Number)
												.FirstOrDefault();
					// The lifted comparison is false when either time is null, so once a session
					// has run, not-started sessions without a scheduled time are skipped, and none
					// qualify if the last run session has no scheduled time.
					var nextSession = results.Where(s => s.Id != sessionId && s.Status == RaceStatus.NotStarted)
												.Where(s => lastRunSession == null || (s.ScheduledStartTime >= lastRunSession.ScheduledStartTime))
												.FirstOrDefault();

					Break evtBreak = null;

					// Breaks are only looked up when the current session has a scheduled start;
					// the first row returned that starts at or after it, and not after the next
					// session's scheduled start when there is one, is taken.
					if (currentSession?.ScheduledStartTime != null)
					{
						var breaks = session.QueryOver<Break>().Where(b => b.Event.Id == eventId && b.StartTime >= currentSession.ScheduledStartTime.Value);
					    if (nextSession?.ScheduledStartTime != null)
					    {
					        breaks = breaks.And(b => b.StartTime <= nextSession.ScheduledStartTime.Value);
					    }
						evtBreak = breaks.List().FirstOrDefault();
					}

					var scheduledStartTime = nextSession?.ScheduledStartTime;
					// The estimate is only adjusted when the last run session has both a scheduled
					// and an actual start.
					if (scheduledStartTime != null && lastRunSession?.ScheduledStartTime != null && lastRunSession.RaceStartTime != null)
					{
						if (evtBreak != null)
						{
							// A break takes precedence: the next session is expected when the
							// break ends.
							scheduledStartTime = evtBreak.EndTime;
						}
						else
						{
							// Shifts the next start by how late the last session started, e.g.
							// scheduled 10:00, started 10:15, next scheduled 11:00 gives 11:15; an
							// early start moves it earlier.
							scheduledStartTime = scheduledStartTime + (lastRunSession.RaceStartTime.Value - lastRunSession.ScheduledStartTime.Value);
						}
					}

					_nextSession = new Tuple<string, DateTime?, Break>(nextSession?.FullName, scheduledStartTime, evtBreak);
				}
			}
			catch (Exception e)
			{
				_logger.Error("Unable to find next session", e);
			}
		}

		private void OnDurationChanged(SessionDuration duration)
		{
			// Only stored; a duration change does not publish on its own.
			_duration = duration;
		}
}
}
