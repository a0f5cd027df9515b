/*
 * Switches a timing session screen between loading, error, grid, live or confirmed result,
 * overview and laps views, and keeps every bound property in step with the loaded session.
 * Initialize first shows a loading view, then loads event settings, karts, session info, ignored
 * laps and weather in sequence, and falls back to an error view when any step fails. Each
 * Show...View method records a manual choice in _selectedView only when auto is false, assigns
 * CurrentView and rebuilds the Reports list. UpdateSessionInfo stores new session data, raises
 * change notifications for all dependent properties and rebuilds the event timeline. Server
 * commands go through WithErrorHandling, which reports failures as dismissible warnings in
 * SessionMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Data;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Records;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
    {

        /// <summary>
        /// The five sub-view models below are the candidates for CurrentView; the
        /// Show...ViewSelected flags compare CurrentView against them by reference.
        /// </summary>
        private TimingGridViewModel SessionGrid { get; }

        private TimingLiveViewModel SessionLiveResult { get; }

        private TimingDetailViewModel TimingDetailView { get; }

        private TimingResultViewModel SessionResult { get; }

        private SessionLapsViewModel LapsViewModel { get; }

        public PenaltiesPanelViewModel PenaltiesPanel { get; }

        /// <summary>
        /// The setter deactivates the outgoing view without closing it, so that instance can be
        /// shown again later. Activation, the notifications and the kart and task refreshes run on
        /// every assignment, even when the same view is assigned again.
        /// </summary>
        public ITimingView CurrentView
        {
            get => _currentView;
            private set
            {
                _logger.Info("Setting current view to " + (value == null ? "null" : value.GetType().ToString()));
                if (_currentView != value)
                {

                    if (_currentView is IDeactivate deactivate)
                    {
                        // The returned task is not awaited, so the setter carries on before
                        // deactivation has completed.
                        deactivate.DeactivateAsync(close: false);
                    }

                    Set(ref _currentView, value, nameof(CurrentView));
                }

                // This sits outside the inequality check, so assigning the current view again
                // activates it a second time.
                if (value is IActivate activate)
                {
                    activate.ActivateAsync();
                }

                // These flags all derive from CurrentView, so they are raised again after every
                // assignment.
                NotifyOfPropertyChange("ShowGridViewSelected");
                NotifyOfPropertyChange("ShowResultViewSelected");
                NotifyOfPropertyChange("ShowOverviewViewSelected");
                NotifyOfPropertyChange("ShowLapsViewSelected");
                NotifyOfPropertyChange(nameof(ShowRegenerateGrid));
                NotifyOfPropertyChange(nameof(GenerateGridText));
                UpdateKartStates();
                RefreshTasks();
            }
        }

        private IObservableCollection<KartViewModel> Karts { get; }

        private IObservableCollection<MappedTransponderViewModel> MappedTransponders { get; }

        public IObservableCollection<KartAssignmentHistoryViewModel> KartAssignmentHistory { get; }

        public IObservableCollection<SessionMessageViewModel> SessionMessages { get; set; }

        public AutoIgnoredLapsViewModel IgnoredLaps { get; }

        public RecordLapsViewModel RecordLaps { get; }

        public ListCollectionView KartsView { get; }

        public ListCollectionView MappedTranspondersView { get; }

        public bool ShowKartsPanel => ShowKart;

        public async Task Initialize(int sessionId, int eventId, string eventCode)
        {
            _logger.Info($"Initialize({sessionId}, {eventId}, {eventCode})");
            CurrentView = new LoadingViewModel();
            // Computed before SessionId is overwritten, so it compares against the previously
            // loaded session. With the default SessionId of 0, a first call with 5 gives true.
            var sessionChanged = sessionId != SessionId;

            _eventId = eventId;
            SessionId = sessionId;
            EventCode = eventCode;

            try
            {
                // The time-session control is offered when the timing service is local, or when
                // the system settings grant full control to a remote client.
                ShowTimeSession = _timingServiceClient.IsLocal || _systemSettings.FullTimingControlWhenRemote;

                // Clears the record laps for the new session with an empty result set before any
                // data has loaded.
                RecordLaps.UpdateRecordLaps(SessionId, Enumerable.Empty<ConfirmedResultInfo>());
                // ConfigureAwait(true) resumes on the captured context, which the following steps
                // need because they set bound properties. Null settings means the load failed and
                // errorMessage explains why.
                var (eventSettings, errorMessage) = await LoadEventSettings(_eventId).ConfigureAwait(true);
                _eventSettings = eventSettings;
                if (_eventSettings != null)
                {
                    // Karts are loaded first, using the event's transponder-map setting. Session
                    // info, ignored laps and weather follow in that order, each awaited before the
                    // next starts.
                    await LoadKarts(_eventSettings.UseTransponderMap);
                    await LoadSessionInfo(sessionId, sessionChanged);
                    await IgnoredLaps.SetSession(SessionId);
                    await LoadWeather();

                    NotifyOfPropertyChange("ShowShowOverviewView");
                    LapsViewModel.Initialize(sessionId);
                }
                else
                {
                    CurrentView = new ErrorViewModel(errorMessage);
                }
            }
            catch (TimeoutException e)
            {
                _logger.Error("Error initializing", e);
                CurrentView = new ErrorViewModel("Timed out loading session information.  Please check the network connection to the timing computer");
            }
            catch (Exception e)
            {
                _logger.Error("Error initializing", e);
                CurrentView = new ErrorViewModel(e.Message);
            }
        }

        public IObservableCollection<ReportViewModel> Reports { get; }

        public IObservableCollection<MenuItemViewModel> Tasks { get; }

        public IObservableCollection<SessionEventViewModel> SessionEvents { get; }

        public IObservableCollection<ActionButtonViewModel> SessionActions { get; }

        public SessionInfo SessionInfo { get; private set; }

        public int SessionId { get; private set; }

        /// <summary>
        /// Replaces the session snapshot, raises change notifications for every property derived
        /// from it, copies the unissued-changes flag, rebuilds the timeline, refreshes the karts
        /// and finally awaits the dependent-grid check.
        /// </summary>
        private async Task UpdateSessionInfo(SessionInfo value)
        {
            SessionInfo = value;
            // Kept so that RefreshItemsAndActions can rebuild the timeline from the latest event
            // list.
            _sessionEvents = value.Events;
            NotifyOfPropertyChange("SessionInfo");
            CheckIsCurrentTimingSession();
            NotifyOfPropertyChange(nameof(SessionName));
            NotifyOfPropertyChange(nameof(FullSessionName));
            NotifyOfPropertyChange(nameof(Status));
            NotifyOfPropertyChange(nameof(StatusHeader));
            NotifyOfPropertyChange(nameof(State));
            NotifyOfPropertyChange(nameof(EventCode));
            NotifyOfPropertyChange(nameof(ShowConfirmResult));
            NotifyOfPropertyChange(nameof(ConfirmResultText));
            NotifyOfPropertyChange(nameof(ShowSetWeather));
            NotifyOfPropertyChange(nameof(ShowRegenerateGrid));
            NotifyOfPropertyChange(nameof(AutoPrintState));
            NotifyOfPropertyChange(nameof(ShowAutoPrintStatus));
            NotifyOfPropertyChange(nameof(AutoPrintInterval));
            NotifyOfPropertyChange(nameof(InvestigatoryState));
            NotifyOfPropertyChange(nameof(TechnicalState));
            NotifyOfPropertyChange(nameof(SportingState));
            NotifyOfPropertyChange(nameof(InvestigatoryStateText));
            NotifyOfPropertyChange(nameof(ShowChangeInvestigatoryState));

            HasResultChanges = value.HasUnIssuedResultChanges;

            RefreshItemsAndActions();

            Karts.Refresh();
            await CheckForDependantGrids();
        }

        /// <summary>
        /// Runs the action only when canExecute returns true, but reports the key as handled either
        /// way.
        /// </summary>
        private static bool HandleKey(Func<bool> canExecute, Action action)
        {
            if (canExecute())
            {
                action();
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the visible timeline from scratch. Only red flag, chequered flag, session start,
        /// false start, red flag restart and rollback events are listed, in date order.
        /// </summary>
        private void RefreshItemsAndActions()
        {
            // When _sessionEvents is null, the timeline is simply left empty.
            SessionEvents.Clear();
            if (_sessionEvents != null)
            {
                SessionEvents.AddRange(_sessionEvents
                        .OrderBy(e => e.EventDate)
                        .Where(e =>
                            e.EventType == SessionEventTypeInfo.RedFlag || e.EventType == SessionEventTypeInfo.ChequeredFlag ||
                            e.EventType == SessionEventTypeInfo.SessionStart ||
                            e.EventType == SessionEventTypeInfo.FalseStart ||
                            e.EventType == SessionEventTypeInfo.RedFlagRestart ||
                            e.EventType == SessionEventTypeInfo.RedFlagRollback)
                        .Select(e => new SessionEventViewModel
                        {
                            EventType = e.EventType,
                            Time = e.EventDate
                        }));
            }
        }

        public string SessionName => SessionInfo != null ? SessionInfo.FullName : string.Empty;

        /// <summary>
        /// These are reference comparisons against the stored sub-view instances.
        /// </summary>
        public bool ShowGridViewSelected => CurrentView == SessionGrid;

        /// <summary>
        /// Both the live and the confirmed result views count as the result tab.
        /// </summary>
        public bool ShowResultViewSelected => CurrentView == SessionLiveResult || CurrentView == SessionResult;

        public bool ShowOverviewViewSelected => CurrentView == TimingDetailView;

        /// <summary>
        /// True whenever the Enabled flag is set, whatever other detail-view flags are present.
        /// </summary>
        public bool ShowShowOverviewView => _timingSettings.DetailViewState.HasFlag(DetailViewStateInfo.Enabled);

        public bool ShowLapsViewSelected => CurrentView == LapsViewModel;

        /// <summary>
        /// A manual choice of the grid is recorded as None while the session is Pending and as Grid
        /// otherwise. An automatic switch leaves _selectedView unchanged. The report list is
        /// replaced with the grid reports only.
        /// </summary>
        public void ShowGridView(bool auto)
        {
            if (!auto)
            {
                _selectedView = Status == SessionStatus.Pending
                    ? SelectedView.None
                    : SelectedView.Grid;
            }

            CurrentView = SessionGrid;
            _logger.Info("CurrentView -> Grid " + (auto ? "(auto)" : ""));
            Reports.Clear();

            AddGridReports();
        }

        /// <summary>
        /// The grid and driver list reports are always added. The grid calculation report is added
        /// only when at least one competitor has a non-empty Breakdown. For example, if one of
        /// three competitors has two breakdown entries, three reports result.
        /// </summary>
        private void AddGridReports()
        {
            Reports.AddRange(new[] { _gridReport, _driverListReport });
            if (SessionGrid != null && SessionGrid.GridCompetitors.Any(c => c.Breakdown != null && c.Breakdown.Any()))
            {
                Reports.Add(_gridCalculationReport);
            }
        }

        /// <summary>
        /// A manual choice is recorded as None while the session is Running, RedFlag, Finished or
        /// ResultIssued, and as Result otherwise. The live view is chosen only for the session
        /// currently loaded on the server whose state is neither Finished nor ResultConfirmed;
        /// every other case shows the confirmed result view.
        /// </summary>
        public void ShowResultView(bool auto)
        {
            if (!auto)
            {
                _selectedView = Status == SessionStatus.Running || Status == SessionStatus.RedFlag ||
                                Status == SessionStatus.Finished || Status == SessionStatus.ResultIssued
                    ? SelectedView.None
                    : SelectedView.Result;
            }

            if (SessionInfo != null && IsCurrentlyLoadedSession &&
                SessionInfo.Status != SessionState.Finished && SessionInfo.Status != SessionState.ResultConfirmed)
            {
                CurrentView = SessionLiveResult;
                _logger.Info($"CurrentView -> LiveResults {(auto ? "(auto)" : "")} [sid: {SessionInfo?.SessionId} cs: {IsCurrentlyLoadedSession} sts: {SessionInfo?.Status}]");
            }
            else
            {
                CurrentView = SessionResult;
                _logger.Info($"CurrentView -> Results {(auto ? "(auto)" : "")} [sid: {SessionInfo?.SessionId} cs: {IsCurrentlyLoadedSession} sts: {SessionInfo?.Status}]");
            }

            // The reports are rebuilt in a fixed order: grid reports, then the four start and
            // result reports, then session best laps only when ResultIssued or Finished, then lap
            // chart, laptimes and notifications, and finally pit stops if any exist. A finished
            // session with pit stops and no breakdowns gets eleven reports.
            Reports.Clear();
            AddGridReports();
            Reports.AddRange(new[] { _raceStartReport, _formationAnalysisReport, _overallResultReport, _competitorResultReport });

            if (Status == SessionStatus.ResultIssued || Status == SessionStatus.Finished)
            {
                Reports.Add(_sessionBestLaptimesReport);
            }

            Reports.AddRange(new[] { _lapChartReport, _laptimesReport, _notificationsReport });

            if (SessionInfo.HasPitStops)
            {
                Reports.Add(_pitStopsReport);
            }
        }

        /// <summary>
        /// Offers the same report list as the result view, in the same order; only the view and the
        /// recorded choice differ.
        /// </summary>
        public void ShowOverviewView(bool auto)
        {
            if (!auto)
            {
                _selectedView = SelectedView.Overview;
            }

            CurrentView = TimingDetailView;
            _logger.Info("CurrentView -> Overview " + (auto ? "(auto)" : ""));
            Reports.Clear();

            AddGridReports();
            Reports.AddRange(new[] { _raceStartReport, _formationAnalysisReport, _overallResultReport, _competitorResultReport });

            if (Status == SessionStatus.ResultIssued || Status == SessionStatus.Finished)
            {
                Reports.Add(_sessionBestLaptimesReport);
            }

            Reports.AddRange(new[] { _lapChartReport, _laptimesReport, _notificationsReport });

            if (SessionInfo.HasPitStops)
            {
                Reports.Add(_pitStopsReport);
            }
        }

        /// <summary>
        /// Reports are not rebuilt here, so whatever the previous view put in the list stays
        /// visible.
        /// </summary>
        public void ShowLapsView(bool auto)
        {
            if (!auto)
            {
                _selectedView = SelectedView.Laps;
            }

            CurrentView = LapsViewModel;
            _logger.Info("CurrentView -> Laps " + (auto ? "(auto)" : ""));
        }

        public string FullSessionName => SessionInfo != null ? SessionInfo.EventName + " - " + SessionInfo.FullName : string.Empty;

        public string State => SessionInfo != null ? SessionInfo.State : string.Empty;

        /// <summary>
        /// Pending when no session has loaded. The session currently loaded on the server reads as
        /// Running unless its state is Finished or ResultConfirmed. In every other case the stored
        /// state is mapped through MapStatus.
        /// </summary>
        public SessionStatus Status => SessionInfo == null
            ? SessionStatus.Pending
            : IsCurrentlyLoadedSession && SessionInfo.Status != SessionState.Finished &&
              SessionInfo.Status != SessionState.ResultConfirmed
                ? SessionStatus.Running
                : SessionInfo.MapStatus();

        /// <summary>
        /// Only an issued result shows its version. For example, CurrentResultVersion 2 gives the
        /// status description followed by " V2".
        /// </summary>
        public string StatusHeader => Status != SessionStatus.ResultIssued ? $"{Status.Description()}" : $"{Status.Description()} V{SessionInfo.CurrentResultVersion}";

        private bool _hasResultChanges;

        /// <summary>
        /// Set from SessionInfo.HasUnIssuedResultChanges on each session update.
        /// </summary>
        public bool HasResultChanges
        {
            get => _hasResultChanges;
            set => Set(ref _hasResultChanges, value);
        }

        public string EventCode { get; private set; }

        public async Task SetWeather()
        {
            await _setWeatherFlyout.Show(SessionId);
        }

        /// <summary>
        /// Requires weather to be enabled in the timing settings and a loaded SessionInfo, plus
        /// either a recorded start time or the session being the one currently loaded.
        /// </summary>
        public bool ShowSetWeather => _timingSettings.ShowWeather && SessionInfo != null &&
                                      (SessionInfo.SessionStartTime.HasValue || IsCurrentlyLoadedSession);

        /// <summary>
        /// The getter never returns null. When nothing is stored, it builds a fresh Unknown weather
        /// and track placeholder on each read without saving it.
        /// </summary>
        public WeatherStatusInfo CurrentWeather
        {
            get => _currentWeather ?? new WeatherStatusInfo { Weather = Weather.Unknown, TrackCondition = TrackCondition.Unknown 
};
            set
            {
                // WeatherText and WeatherTooltip are derived from this value, so they are raised
                // along with it.
                Set(ref _currentWeather, value);
                NotifyOfPropertyChange("WeatherText");
                NotifyOfPropertyChange("WeatherTooltip");
            }
        }

        public string WeatherTooltip => "Click to change";

        /// <summary>
        /// Unknown or unlisted weather gives "Weather not set". Otherwise the label is followed by
        /// the air temperature with a degree sign when present, and by the track condition
        /// description unless it is Unknown. For example, Sun at 21 degrees with a known condition
        /// gives "Sunny, 21°, " followed by that condition's description.
        /// </summary>
        public string WeatherText
        {
            get
            {
                if (CurrentWeather == null) return "Weather not set";

                string weather;
                switch (CurrentWeather.Weather)
                {
                    case Weather.Unknown:
                        return "Weather not set";
                    case Weather.LightCloud:
                        weather = "Light cloud";
                        break;
                    case Weather.Overcast:
                        weather = "Overcast";
                        break;
                    case Weather.Rain:
                        weather = "Raining";
                        break;
                    case Weather.Showers:
                        weather = "Showers";
                        break;
                    case Weather.Sun:
                        weather = "Sunny";
                        break;
                    default:
                        return "Weather not set";
                }
                var text = new StringBuilder(weather);
                if (CurrentWeather?.AirTemp != null)
                {
                    text.AppendFormat(", {0}{1}", CurrentWeather.AirTemp, (char)176);
                }
                if (CurrentWeather?.TrackCondition != TrackCondition.Unknown) text.AppendFormat(", {0}", CurrentWeather.TrackCondition.Description());

                return text.ToString();
            }
        }

        private bool _showTimeSession;

        public bool ShowTimeSession
        {
            get => _showTimeSession;
            set => Set(ref _showTimeSession, value);
        }

        /// <summary>
        /// Asks the timing service to switch to this session. WithErrorHandling has already posted
        /// a warning for any failure, so exceptions are only logged here.
        /// </summary>
        public async Task TimeSession()
        {
            try
            {
                await WithErrorHandling(() => _timingServiceClient.ChangeSession(SessionInfo.EventId, SessionInfo.SessionId));
            }
            catch (Exception e)
            {
                _logger.Error("Error starting timing for session", e);
            }
        }

        /// <summary>
        /// An unsuccessful response is posted as a warning and still returned to the caller. A
        /// timeout is posted with a friendlier message and rethrown as a new TimeoutException. Any
        /// other exception is posted with its own message and rethrown unchanged.
        /// </summary>
        private async Task<TResult> WithErrorHandling<TResult>(Func<Task<TResult>> serverCall) where TResult : CommandResponseBase, new()
        {
            try
            {
                var result = await serverCall();
                if (!result.Success)
                {
                    SessionMessages.Add(new SessionMessageViewModel
                    {
                        Message = result.Error,
                        MessageType = SessionMessageTypes.Warning,
                        DismissAction = DismissMessage
                    });
                }

                return result;
            }
            catch (TimeoutException timeoutException)
            {
                // The network hint is added only when the timing service is remote.
                var message = "The operation timed out." + (_timingServiceClient.IsLocal ? "" :
                    " Please check the network connection to the timing computer.");
                SessionMessages.Add(new SessionMessageViewModel
                {
                    Message = message,
                    MessageType = SessionMessageTypes.Warning,
                    DismissAction = DismissMessage
                });

                // The original exception is kept as the inner exception so the log still shows the
                // underlying cause.
                throw new TimeoutException(message, timeoutException);
            }
            catch (Exception e)
            {
                SessionMessages.Add(new SessionMessageViewModel
                {
                    Message = e.Message,
                    MessageType = SessionMessageTypes.Warning,
                    DismissAction = DismissMessage
                });
                throw;
            }
        }

        /// <summary>
        /// Timing can be started only for a session that is not already loaded on the server, and
        /// only when the timing state is unknown or not Running.
        /// </summary>
        public bool CanTimeSession => !IsCurrentlyLoadedSession &&
                                      (!_timingState.HasValue ||
                                       _timingState.GetValueOrDefault() != TimingState.Running);

        /// <summary>
        /// Shown only for the session currently loaded on the server, and hidden once its result is
        /// issued.
        /// </summary>
        public bool ShowAutoPrintStatus => IsCurrentlyLoadedSession && Status != SessionStatus.ResultIssued;

        /// <summary>
        /// "ON" for a positive interval and "OFF" otherwise. The string is empty when no session
        /// has loaded.
        /// </summary>
        public string AutoPrintState => SessionInfo != null ? SessionInfo.IntermediateResultInterval > 0 ? "ON" : "OFF" : "";

        /// <summary>
        /// For example, an interval of 5 gives "every 5m" and an interval of 0 gives an empty
        /// string.
        /// </summary>
        public string AutoPrintInterval => SessionInfo != null && SessionInfo.IntermediateResultInterval != 0 ? $"every {SessionInfo.IntermediateResultInterval}m" : string.Empty;

        /// <summary>
        /// Both states fall back to ClearNoInvestigations until a session has loaded.
        /// </summary>
        public ObriNo.Core.Enums.InvestigatoryState TechnicalState => SessionInfo?.TechnicalState ?? Core.Enums.InvestigatoryState.ClearNoInvestigations;

        public ObriNo.Core.Enums.InvestigatoryState SportingState => SessionInfo?.SportingState ?? Core.Enums.InvestigatoryState.ClearNoInvestigations;

        public string InvestigatoryStateText => "Sporting: " + SportingState.ToLongStateString() + Environment.NewLine
                                                + "Technical: " + TechnicalState.ToLongStateString();

        /// <summary>
        /// Offered only when at least one group in the session races in an owner-driver class.
        /// </summary>
        public bool ShowChangeInvestigatoryState => SessionInfo != null && SessionInfo.Groups.Any(g => g.RaceClass.IsOwnerDriver);

        public void AutoPrintStatus()
        {
            _editAutoPrintOptionsFlyout.Show(SessionId, SessionInfo.IntermediateResultInterval);
        }

        public void ChangeInvestigatoryState()
        {
            _setInvestigatoryStateFlyout.Show(SessionId, SessionName, SessionInfo.SportingState, SessionInfo.TechnicalState);
        }

        /// <summary>
        /// The filter is shown only when the classes have more than one subclass between them. One
        /// class with two subclasses shows it, and so do two classes with one subclass each; a
        /// single class with a single subclass does not. When shown, the menu is rebuilt with one
        /// item per class, and FilterText is raised in every case.
        /// </summary>
        private void SetupFilter(IReadOnlyCollection<SessionClassInfo> classes, ClassFilterInfo[] existingFilter)
        {
            ShowFilter = classes.SelectMany(x => x.SubClasses).Count() > 1;
            if (classes.Count == 1)
            {
                // With only one class, saved entries that have no subclass selection are dropped,
                // so that class is restored as selected only through an explicit subclass choice.
                existingFilter = existingFilter.Where(x => x.SubClasses != null && x.SubClasses.Any()).ToArray();
            }
            if (ShowFilter)
            {
                FilterContextItems.Clear();
                foreach (var c in classes)
                {
                    // Takes the subclass selection from the first saved entry for this class, or
                    // null when the class was not saved.
                    var existingSubClassSelection = existingFilter.Where(x => x.RaceClassId == c.RaceClass.RaceClassId)
                        .Select(x => x.SubClasses).FirstOrDefault();

                    // Toggling a class item raises FilterText and reloads the session result for
                    // the current session.
                    var item = new MenuItemViewModel<RaceClassInfo>(c.RaceClass, c.RaceClass.Name, 
                        async i =>
                        {
                            NotifyOfPropertyChange(nameof(FilterText));
                            await LoadSessionResult(SessionId, false, false);
                        },
                        c.SubClasses.Length > 1 ? c.SubClasses.Select(sc =>
                            new MenuItemViewModel<RaceClassInfo>(c.RaceClass, sc, async i =>
                            {
                                NotifyOfPropertyChange(nameof(FilterText));
                                await LoadSessionResult(SessionId, false, false);
                            }, null)
                            {
                                // A subclass starts selected when its name appears in the saved
                                // selection for its class.
                                Selected = existingSubClassSelection != null && existingSubClassSelection.Any(x => x == sc)
                            }) : null)
                    {
                        // A class starts selected when any saved entry carries its RaceClassId.
                        Selected = existingFilter.Any(x => x.RaceClassId == c.RaceClass.RaceClassId)
                    };

                    FilterContextItems.Add(item);
                }
            }

            NotifyOfPropertyChange(nameof(FilterText));
        }
    }
}
