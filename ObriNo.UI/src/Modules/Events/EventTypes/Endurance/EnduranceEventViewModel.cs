/*
 * Runs one endurance event's screen: a fixed top-level list (event info, competitors and, if
 * enabled, heat grids) and a session list of sessions, merges and breaks loaded from the timing
 * service, where picking an item makes its screen the conductor's active item. OnInitializeAsync
 * subscribes to timing-service notifications on the dispatcher scheduler, and these reload the
 * session list at once, reload it after a two-second debounce, or patch single rows.
 * ReloadSessionList reconciles the list in place by position and keeps the session selection by
 * type and id. Flyouts are registered on activation and unregistered on deactivation.
 * TryCloseAsync releases subscriptions and child screens, and Dispose releases the resolution
 * context.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq; 
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViews; 
using ObriNo.UI.CommonViews.TimingScreens;
using ObriNo.UI.GridWizard;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Timing;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Incidents;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Contracts.Notification.Incidents;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    /// <summary>
    /// Conductor with one active ScreenEx at a time; ActiveItem can be the event info, competitors,
    /// heat grid or current session screen, while the Show* flags tell the view which panel to
    /// display.
    /// </summary>
    public class EnduranceEventViewModel : Conductor<ScreenEx>, IEventViewModel
    {
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IAddItemFlyoutViewModel _addItemFlyoutViewModel;
        private readonly IEditBreakFlyoutViewModel _editBreakFlyoutViewModel;
        private readonly EventCompetitorsViewModel _eventCompetitorsViewModel;
        private readonly EventInfoViewModel _eventInfoViewModel;
        /// <summary>
        /// Built once in the constructor from the add-item and edit-break flyouts; OnActivateAsync
        /// and OnDeactivateAsync send register and unregister messages for every entry.
        /// </summary>
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        private readonly HeatGridsViewModel _gridWizardViewModel;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private readonly IResolutionContext _resolutionContext;
        /// <summary>
        /// Backing collection for the session list, holding SessionSelectionViewModel and
        /// BreakSelectionViewModel rows in the order the service returns them; all changes go
        /// through ReloadSessionList or the delete handlers.
        /// </summary>
        private readonly IObservableCollection<SelectableItemViewModel> _sessions;
        private readonly bool _showHeatGrids;
        private readonly ISystemSettings _systemSettings;
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// The session or merge screen last shown, kept apart from ActiveItem, which switches to
        /// other screens when a top-level item is picked.
        /// </summary>
        private ScreenEx _currentSession;
        private int _eventId;
        private string _eventName;
        private bool _isCurrentEvent;
        /// <summary>
        /// Pending debounce timer from ScheduleReloadSessionList; each new schedule disposes the
        /// previous one first.
        /// </summary>
        private IDisposable _reloadSessionListTimer;
        /// <summary>
        /// Filled in OnInitializeAsync and emptied in TryCloseAsync, so notifications stop reaching
        /// this instance once it is closed.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// After SelectSession or the SelectedTopLevelSelection setter, at most one of these two
        /// fields is non-null; SelectSession(null) clears both.
        /// </summary>
        private SelectableItemViewModel _selectedSession;
        private SelectableItemViewModel _selectedTopLevelSelection;
        private bool _showCompetitorsView;
        private bool _showCurrentSession;
        private bool _showEventInfoView;
        private bool _showGridWizardView;
        private bool _showPassingOrderPanel;
        /// <summary>
        /// Resolved lazily on the first timing-session selection and reused after that, being
        /// initialized again with each newly selected session id.
        /// </summary>
        private TimingSessionViewModel _timingSessionViewModel;
        /// <summary>
        /// Guard for GetUnappliedIncidents: set before the query and cleared only by an
        /// IncidentManagementDisconnected notification.
        /// </summary>
        private bool _incidentManagementConnected;

        public EnduranceEventViewModel(
            ITimingServiceClient timingServiceClient,
            IServiceLocator serviceLocator,
            IDispatcherScheduler dispatchedScheduler,
            IAddItemFlyoutViewModel addItemFlyoutViewModel,
            IEditBreakFlyoutViewModel editBreakFlyoutViewModel,
            IMessenger messenger,
            ILogger logger,
            ISystemSettings systemSettings,
            PassingOrderStatusViewModel passingOrderStatusViewModel,
            EventCompetitorsViewModel eventCompetitorsViewModel,
            EventInfoViewModel eventInfoViewModel,
            HeatGridsViewModel gridWizardViewModel,
            int eventId,
            string eventName,
            bool showHeatGrids)
        {
            _timingServiceClient = timingServiceClient;
            // A resolution context for this instance, used to resolve the timing and merge
            // screens; Dispose releases it.
            _resolutionContext = serviceLocator.CreateResolutionContext();
            // Set through the properties so that change notifications fire; their setters skip
            // equal values.
            EventId = eventId;
            EventName = eventName;
            _messenger = messenger;
            _logger = logger;
            _systemSettings = systemSettings; 

            _eventCompetitorsViewModel = eventCompetitorsViewModel;
            // ConductWith ties the child's activation, deactivation and closing to this
            // conductor's lifecycle.
            _eventCompetitorsViewModel.ConductWith(this);
            _eventInfoViewModel = eventInfoViewModel;
            _eventInfoViewModel.ConductWith(this);
            _gridWizardViewModel = gridWizardViewModel;
            _gridWizardViewModel.ConductWith(this);
            _showHeatGrids = showHeatGrids;
            _dispatcherScheduler = dispatchedScheduler;
            _addItemFlyoutViewModel = addItemFlyoutViewModel;
            _editBreakFlyoutViewModel = editBreakFlyoutViewModel; 
            PassingOrderStatus = passingOrderStatusViewModel;
            PassingOrderStatus.ConductWith(this);
            TopLevelSelections = new BindableCollection<SelectableItemViewModel>();
            _sessions = new BindableCollection<SelectableItemViewModel>();
            // The default view over _sessions is used as a ListCollectionView so ReloadSessionList
            // can set grouping and use EditItem, CommitEdit and Refresh.
            Sessions = (ListCollectionView)CollectionViewSource.GetDefaultView(_sessions);
            _flyoutViewModels = new List<IFlyoutBaseViewModel>
                                    {
                                        _addItemFlyoutViewModel, _editBreakFlyoutViewModel
                                    };
        }

        public PassingOrderStatusViewModel PassingOrderStatus { get; }

        public IObservableCollection<SelectableItemViewModel> TopLevelSelections { get; }

        /// <summary>
        /// Chooses which Show* flag ShowView sets to true; all others are set to false.
        /// </summary>
        private enum ActiveView
        {
            EventInfo,
            Competitors,
            GridWizard,
            Session
        }

        public ListCollectionView Sessions { get; }

        /// <summary>
        /// Picking a top-level item clears the session selection, so only one of the two lists
        /// shows a selection; the async selection handling is handed to NotAwaited with the logger
        /// instead of being awaited.
        /// </summary>
        public SelectableItemViewModel SelectedTopLevelSelection
        {
            get => _selectedTopLevelSelection;
            set
            {
                _selectedTopLevelSelection = value;
                // Writes the field directly because SelectedSession is get-only, then raises its
                // change notification explicitly.
                _selectedSession = null;
                NotifyOfPropertyChange();
                NotifyOfPropertyChange(nameof(SelectedSession));

                OnSelectionChanged(value).NotAwaited(_logger);
            }
        }

        /// <summary>
        /// Mirror of the SelectedTopLevelSelection setter for the session list, but it awaits the
        /// selection handling, so callers such as ReloadSessionList and the delete handlers
        /// continue only once the chosen screen has been initialized and shown.
        /// </summary>
        public async Task SelectSession(SelectableItemViewModel item)
        {
            _selectedSession = item;
            _selectedTopLevelSelection = null;
            NotifyOfPropertyChange(nameof(SelectedSession));
            NotifyOfPropertyChange(nameof(SelectedTopLevelSelection));

            await OnSelectionChanged(item);
        }

        /// <summary>
        /// Private and get-only; it changes only through SelectSession or the
        /// SelectedTopLevelSelection setter.
        /// </summary>
        private SelectableItemViewModel SelectedSession => _selectedSession;

        public ScreenEx CurrentSession
        {
            get => _currentSession;
            set
            {
                _currentSession = value;
                NotifyOfPropertyChange();
            }
        }

        public IScreen CompetitorsView => _eventCompetitorsViewModel;

        public bool ShowCompetitorsView
        {
            get => _showCompetitorsView;
            set
            {
                _showCompetitorsView = value;
                NotifyOfPropertyChange();
            }
        }

        public IScreen EventInfoView => _eventInfoViewModel;

        public bool ShowEventInfoView
        {
            get => _showEventInfoView;
            set
            {
                _showEventInfoView = value;
                NotifyOfPropertyChange();
            }
        }

        public IScreen GridWizardView => _gridWizardViewModel;

        public bool ShowGridWizardView
        {
            get => _showGridWizardView;
            set
            {
                _showGridWizardView = value;
                NotifyOfPropertyChange();
            }
        }

        public bool ShowCurrentSession
        {
            get => _showCurrentSession;
            set
            {
                _showCurrentSession = value;
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// True whenever no session row is selected, including while a top-level item is shown;
        /// OnSelectionChanged raises its change notification because no setter does.
        /// </summary>
        public bool ShowLogo => SelectedSession == null;

        public bool ShowPassingOrderPanel
        {
            get => _showPassingOrderPanel;
            set
            {
                _showPassingOrderPanel = value;
                NotifyOfPropertyChange();
            }
        }


        public int EventId
        {
            get => _eventId;
            set
            {
                // Equality guard so the constructor and OnEventChanged raise notifications only
                // for real changes.
                if (value == _eventId)
                {
                    return;
                }
                _eventId = value;
                NotifyOfPropertyChange();
            }
        }

        public string EventName
        {
            get => _eventName;
            set
            {
                if (value == _eventName)
                {
                    return;
                }
                _eventName = value;
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// Always true.
        /// </summary>
        public bool IsCloseable => true;

        public bool IsCurrentEvent
        {
            get => _isCurrentEvent;
            set
            {
                _isCurrentEvent = value;
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// The base close runs first; subscriptions are then disposed and the list is cleared, so a
        /// second close finds nothing to dispose there.
        /// </summary>
        public override async Task TryCloseAsync(bool? dialogResult = null)
        {
            await base.TryCloseAsync(dialogResult);

            _subscriptions.ForEach(d => d.SafeDispose());
            _subscriptions.Clear();

            // These children were attached with ConductWith, and they are disposed here after the
            // close has gone through the base conductor.
            _eventCompetitorsViewModel.Dispose();
            _eventInfoViewModel.Dispose();
            PassingOrderStatus.Dispose();
        }

        /// <summary>
        /// First sets IsSelected on every row of both lists by reference, so only the passed item
        /// is marked and none is when it is null, and then shows the screen matching the item's
        /// runtime type.
        /// </summary>
        private async Task OnSelectionChanged(SelectableItemViewModel value)
        {
            foreach (var item in _sessions.Concat(TopLevelSelections))
            {
                item.IsSelected = ReferenceEquals(item, value);
            }

            if (value == null)
            {
                // Clearing the selection deactivates the shown session screen without closing it,
                // then clears the conductor's active item; neither call is awaited.
                if (CurrentSession != null)
                {
                    DeactivateItemAsync(CurrentSession, false);
                }

                CurrentSession = null;
                ActivateItemAsync(null);
            }
            else
            {
                if (value is SessionSelectionViewModel ses)
                {
                    // All plain sessions share one TimingSessionViewModel, while each merge
                    // selection may resolve its own MergeViewModel.
                    if (ses.Type == SessionListTypeInfo.SessionTest)
                    {
                        if (_timingSessionViewModel == null)
                        {
                            _timingSessionViewModel = _resolutionContext.Resolve<TimingSessionViewModel>();
                        }

                        // The screen is swapped in only if it isn't already both the active item
                        // and the current session; moving from one timing session to another keeps
                        // the same screen active and only re-initializes it below.
                        if (!(ActiveItem is TimingSessionViewModel) ||
                            !(CurrentSession is TimingSessionViewModel))
                        {
                            if (CurrentSession != null)
                            {
                                DeactivateItemAsync(CurrentSession, false);
                            }

                            CurrentSession = _timingSessionViewModel;
                            ShowView(ActiveView.Session, CurrentSession);
                        }

                        // Runs on every timing-session selection, even if the screen was already
                        // shown, and only after it has been activated.
                        await _timingSessionViewModel.Initialize(ses.SessionId, ses.EventId, ses.EventCode);
                    }
                    else
                    {
                        // A new merge screen is resolved unless the merge already shown has the
                        // same id: with merge 7 on screen, picking 7 again does nothing, while
                        // picking 9 resolves a new screen.
                        if (!(ActiveItem is MergeViewModel) ||
                            !(CurrentSession is MergeViewModel mergeViewModel) ||
                            mergeViewModel.MergeInfo == null ||
                            mergeViewModel.MergeInfo.Id != ses.SessionId)
                        {
                            var mvm = _resolutionContext.Resolve<MergeViewModel>();
                            // The new merge screen finishes initializing before the old screen is
                            // deactivated, so the previous screen stays in place while the data
                            // loads.
                            await mvm.Initialize(ses.SessionId, ses.EventId, false);

                            if (CurrentSession != null)
                            {
                                DeactivateItemAsync(CurrentSession, false);
                            }

                            CurrentSession = mvm;
                            ShowView(ActiveView.Session, mvm);
                        }
                    }
                }
                else if (value is CompetitorsSelectionViewModel csv)
                {
                    // Competitors are reloaded on every selection, unlike event info and heat
                    // grids, which load only when their screen isn't already active.
                    await _eventCompetitorsViewModel.Initialize(_eventId);
                    ShowView(ActiveView.Competitors, _eventCompetitorsViewModel);
                }
                else if (value is EventInfoSelectionViewModel eisv)
                {
                    // Selecting event info again while it is active keeps the data already loaded.
                    if (!(ActiveItem is EventInfoViewModel))
                    {
                        await _eventInfoViewModel.Initialize(_eventId);
                        ShowView(ActiveView.EventInfo, _eventInfoViewModel);
                    }
                }
                else if (value is HeatGridsSelectionViewModel grid)
                {
                    if (!(ActiveItem is HeatGridsViewModel))
                    {
                        await _gridWizardViewModel.Initialize(_eventId);
                        ShowView(ActiveView.GridWizard, _gridWizardViewModel);
                    }
                }
            }
            
            // Raised here because ShowLogo depends on SelectedSession, which has no notifying
            // setter.
            NotifyOfPropertyChange(nameof(ShowLogo));
        }

        /// <summary>
        /// Sets exactly one of the four Show* flags to true, then asks the conductor to activate
        /// the screen without awaiting it.
        /// </summary>
        private void ShowView(ActiveView viewToShow, ScreenEx screen)
        {
            ShowCompetitorsView = viewToShow == ActiveView.Competitors;
            ShowEventInfoView = viewToShow == ActiveView.EventInfo;
            ShowGridWizardView = viewToShow == ActiveView.GridWizard;
            ShowCurrentSession = viewToShow == ActiveView.Session;
            ActivateItemAsync(screen);
        }
        /// <summary>
        /// Subscriptions are set up before the first list load so that notifications arriving
        /// during it are handled. Most are filtered to this event id; SessionPrinted,
        /// DatabaseRestored and the incident connection events are not, MergeResultChanged is
        /// filtered by merges already in the list, and SessionChanged by the local-or-full-control
        /// setting.
        /// </summary>
        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            // Every stream is observed on the dispatcher scheduler, so the bindable collections
            // and properties below are changed on that scheduler.
            _subscriptions.AddRange(new IDisposable[]{
                _timingServiceClient
                    .SessionAdded
                    .Where(s => s.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async a =>
                        {
                            // A new session for this event triggers an immediate, not debounced,
                            // reload.
                            await ReloadSessionList();
                        }), 
                _timingServiceClient
                    .SessionStateChanged
                    .Where(m => m.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        m =>
                        { 
                            // Goes to OnSessionStateChanged, which patches the row in place for
                            // running or default status and otherwise schedules a debounced
                            // reload.
                            OnSessionStateChanged(m.SessionId, m.NewStatus, m.NewState, m.StartTime);
                        }),
                _timingServiceClient
                    .SessionChanged
                    .Where(x => x != null && (_timingServiceClient.IsLocal || _systemSettings.FullTimingControlWhenRemote))
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async m =>
                        {
                            // Passes only when the client is local or full timing control is
                            // allowed when remote, the same condition as ShowPassingOrderPanel; a
                            // null session becomes id 0, so no row ends up flagged as loaded.
                            await OnSessionChanged(m.OldSessionId, m.Session == null ? 0 : m.Session.SessionId);
                        }),
                _timingServiceClient
                    .SessionUpdated
                    .Where(x => x.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async a =>
                        {
                            await ReloadSessionList();
                        }),
                _timingServiceClient
                    .SessionPrinted
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        x =>
                        {
                            // Not filtered by event; OnSessionPrinted ignores ids that aren't in
                            // this list.
                            OnSessionPrinted(x.SessionId, x.LastPrinted);
                        }),
                _timingServiceClient
                    .EventSessionsUpdated
                    .Where(x => x.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async a =>
                        {
                            // A change to the event's session set reloads the whole list at once.
                            await ReloadSessionList();
                        }),
                _timingServiceClient
                    .EventCompetitorsUpdated
                    .Where(x => x.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async a => await ReloadSessionList()), 
                _timingServiceClient
                    .EventUpdated
                    .Where(x => x.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        m => OnEventChanged(m.NewEventInfo)), 
                _timingServiceClient
                    .SessionGridChanged
                    .Where(x => x.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => ScheduleReloadSessionList()), 
                _timingServiceClient
                    .MergeAdded
                    .Where(m => m.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async a =>
                        {
                            // New merges show up as rows in the same list, so the list is reloaded
                            // at once.
                            await ReloadSessionList();
                        }), 
                _timingServiceClient
                    .BreakAdded
                    .Where(b => b.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async a =>
                        {
                            // Breaks are rows in the session list, so every break change reloads
                            // the whole list.
                            await ReloadSessionList();
                        }), 
                _timingServiceClient
                    .BreakUpdated
                    .Where(b => b.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async a =>
                        {
                            // Same full reload for an updated break.
                            await ReloadSessionList();
                        }), 
                _timingServiceClient
                    .BreakDeleted
                    .Where(b => b.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async a =>
                        {
                            // A deleted break is removed through the reload rather than locally,
                            // unlike deleted sessions and merges.
                            await ReloadSessionList();
                        }), 
                _timingServiceClient
                    .MergeUpdated
                    .Where(m => m.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        a => ScheduleReloadSessionList()), 
                _timingServiceClient
                    .MergeResultChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Where(m => _sessions.OfType<SessionSelectionViewModel>().Any(x => x.Type == SessionListTypeInfo.Merge && x.SessionId == m.MergeId))
                    .Subscribe(
                        async a =>
                        {
                            // ObserveOn comes before Where here, so the lookup in _sessions runs
                            // on the dispatcher scheduler, where that collection is changed; only
                            // merges shown for this event pass.
                            await ReloadSessionList();
                        }),
                _timingServiceClient
                    .SessionDeleted
                    .Where(m => m.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async x =>
                        {
                            // Deleted sessions are removed locally, with no reload from the
                            // service.
                            await OnSessionDeleted(x.SessionId);
                        }),


                _timingServiceClient
                    .MergeDeleted
                    .Where(m => m.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(
                        async x =>
                        {
                            // Deleted merges are removed the same way, matched by merge type and
                            // id.
                            await OnMergeDeleted(x.MergeId);
                        }),

                _timingServiceClient
                    .CompetitorAdded
                    .Where(x => x.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(m => ScheduleReloadSessionList()), 
                _timingServiceClient
                    .DatabaseRestored
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => await OnDatabaseRestored()),

                // Incidents
                _timingServiceClient
                    .Incidents
                    .IncidentDecisionsChanged
                    .Where(s => s.EventId == _eventId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => ScheduleReloadSessionList()),
                _timingServiceClient
                    .Incidents
                    .IncidentManagementDisconnected
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x =>
                    {
                        // Clearing the flag lets the next IncidentManagementConnected notification
                        // query unapplied incidents again.
                        _incidentManagementConnected = false;
                    }),
                _timingServiceClient
                    .Incidents
                    .IncidentManagementConnected
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x =>
                    {
                        // Goes through GetUnappliedIncidents, whose flag prevents a second query
                        // while it is still set.
                        await GetUnappliedIncidents();
                    })
            });

            // Cleared first so a repeated initialization doesn't add the top-level entries twice.
            TopLevelSelections.Clear();
            TopLevelSelections.Add(new EventInfoSelectionViewModel(_eventId));
            TopLevelSelections.Add(new CompetitorsSelectionViewModel(_eventId));
            if (_showHeatGrids)
            {
                TopLevelSelections.Add(new HeatGridsSelectionViewModel(_eventId));
            }

            // Selects event info, the first entry, through the setter, so its screen loads without
            // OnInitializeAsync waiting for it.
            SelectedTopLevelSelection = TopLevelSelections.First();

            // The passing order panel shows under the same local-or-full-control condition that
            // filters SessionChanged notifications.
            ShowPassingOrderPanel = _timingServiceClient.IsLocal || _systemSettings.FullTimingControlWhenRemote;

            // First full load of the session list, followed by the incident query; the query's
            // result isn't used here.
            await ReloadSessionList();

            await GetUnappliedIncidents();
        }

        /// <summary>
        /// After a restore every cached view may be out of date, so the list and all three child
        /// screens are reloaded one after another, whether or not they are visible.
        /// </summary>
        private async Task OnDatabaseRestored()
        {
            await ReloadSessionList();
            await _eventCompetitorsViewModel.Initialize(_eventId);
            await _eventInfoViewModel.Initialize(_eventId);
            await _gridWizardViewModel.Initialize(_eventId);
        }

        /// <summary>
        /// Matches only SessionTest rows, so a merge row that has the same numeric id is kept.
        /// </summary>
        private async Task OnSessionDeleted(int sessionId)
        {
            var toRemove = _sessions
                            .OfType<SessionSelectionViewModel>()
                            .FirstOrDefault(s =>
                                s.Type == SessionListTypeInfo.SessionTest &&
                                s.SessionId == sessionId);

            if (toRemove != null)
            {
                // The selection is cleared before the row is removed, so the shown screen is
                // deactivated and ShowLogo updated while the row still exists.
                if (SelectedSession == toRemove)
                {
                    await SelectSession(null);
                }

                _sessions.Remove(toRemove);
            }
        }

        private async Task OnMergeDeleted(int mergeId)
        {
            // Matches only Merge rows, so a plain session with the same id is kept.
            var toRemove = _sessions
                .OfType<SessionSelectionViewModel>()
                .FirstOrDefault(s =>
                    s.Type == SessionListTypeInfo.Merge &&
                    s.SessionId == mergeId);

            if (toRemove != null)
            {
                if (SelectedSession == toRemove)
                {
                    await SelectSession(null);
                }

                _sessions.Remove(toRemove);
            }
        }

        /// <summary>
        /// Debounce: each call cancels the pending timer and starts a new two-second one, so a
        /// burst collapses into one reload. For example, calls at 0 s, 0.5 s and 1 s give a single
        /// reload at about 3 s.
        /// </summary>
        private void ScheduleReloadSessionList()
        {
            _reloadSessionListTimer.SafeDispose();
            _reloadSessionListTimer = Observable
                .Timer(TimeSpan.FromSeconds(2))
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async t => await ReloadSessionList());
        }

        /// <summary>
        /// Fetches this event's session list and updates _sessions row by row instead of replacing
        /// it, keeping the selection by type and id. Any exception is caught and ignored, and a
        /// response without Success leaves the list as it was.
        /// </summary>
        private async Task ReloadSessionList()
        {
            try
            {
                var response = await _timingServiceClient.GetEventSessionList(EventId);
                if (response.Success)
                {
                    if (response.IsMultiDayEvent)
                    {
                        // The DayOfWeek grouping is added only if it isn't already present, so
                        // repeated reloads of a multi-day event don't rebuild the grouping each
                        // time.
                        if (Sessions.GroupDescriptions.OfType<PropertyGroupDescription>().All(g => g.PropertyName != "DayOfWeek"))
                        {
                            Sessions.GroupDescriptions.Clear();
                            Sessions.GroupDescriptions.Add(new PropertyGroupDescription {PropertyName = "DayOfWeek"});
                        }
                    }
                    else if (Sessions.GroupDescriptions.Any())
                    {
                        Sessions.GroupDescriptions.Clear();
                    }

                    // The selection's id and type are captured before rows are rewritten; with no
                    // selection they are 0 and the enum default.
                    var selected = SelectedSession as SessionSelectionViewModel;
                    var selectedSessionId = selected?.SessionId ?? 0;
                    var selectedSessionType = selected?.Type ?? default(SessionListTypeInfo);

                    // Set when a row is replaced or removed, so the view is refreshed once after
                    // the loop.
                    var refresh = false;
                    int i = 0;
                    foreach (var ses in response.Sessions)
                    {
                        SessionSelectionViewModel item = null;
                        // Positions past the current row count are appended; only appended
                        // sessions and merges, not breaks, take part in the selection check below.
                        if (i >= _sessions.Count)
                        {
                            if (ses.Type == SessionListTypeInfo.Break)
                            {
                                AddBreak(ses);
                            }
                            else
                            {
                                item = AddSessionOrMerge(ses);
                            }
                        }
                        else
                        {
                            if (ses.Type == SessionListTypeInfo.Break)
                            {
                                // The row at this position is not a break (for example, a session
                                // used to be here), so it is replaced with a new break row.
                                var existingItem = _sessions[i] as BreakSelectionViewModel;
                                if (existingItem == null)
                                {
                                    existingItem = CreateBreak(ses);
                                    _sessions[i] = existingItem;
                                    refresh = true;
                                }
                                else
                                {
                                    // An edit is opened on the view only when the id or scheduled
                                    // start changes, so the view can re-evaluate the row when the
                                    // edit is committed; other fields are copied without one.
                                    if (existingItem.BreakId != ses.Id ||
                                        existingItem.ScheduledStartTime != ses.ScheduledStartTime)
                                    {
                                        Sessions.EditItem(existingItem);
                                    }

                                    MapBreakSelectionViewModel(existingItem, ses);
                                }
                            }
                            else
                            {
                                item = _sessions[i] as SessionSelectionViewModel;
                                if (item == null)
                                {
                                    item = CreateSessionOrMerge(ses);
                                    _sessions[i] = item;
                                    refresh = true;
                                }
                                else
                                {
                                    // The date check uses the date part of the scheduled start or,
                                    // when there is none, of the event date: with no scheduled
                                    // start and an event date of Saturday 09:00, it compares
                                    // against Saturday 00:00.
                                    if (item.SessionId != ses.Id ||
                                        (item.SessionDate != (ses.ScheduledStartTime ?? ses.EventDate).Date) ||
                                        (item.ScheduledStartTime != ses.ScheduledStartTime))
                                    {
                                        Sessions.EditItem(item);
                                    }

                                    MapSelectedSessionViewModel(item, ses);
                                }
                            }
                        }

                        if (item != null)
                        {
                            // The selection is matched by type and id rather than by reference
                            // because rows can be replaced; merge 4 in a replaced slot gets a new
                            // object, which is marked selected and becomes 'selected'.
                            item.IsSelected = selectedSessionType == item.Type && selectedSessionId == item.SessionId;
                            if (item.IsSelected)
                            {
                                selected = item;
                            }
                        }

                        i++;
                    }

                    // Rows left past the end of the response are removed from the end one at a
                    // time.
                    while (_sessions.Count > i)
                    {
                        _sessions.RemoveAt(_sessions.Count - 1);
                        refresh = true;
                    }

                    // A ListCollectionView can't be refreshed while an add or edit is pending, so
                    // any open transaction is committed first.
                    if (Sessions.IsAddingNew)
                    {
                        Sessions.CommitNew();
                    }

                    if (Sessions.IsEditingItem)
                    {
                        Sessions.CommitEdit();
                    }

                    if (refresh)
                    {
                        Sessions.Refresh();
                    }

                    // Selects again only when the matching row is a different object from the
                    // current selection, which re-runs OnSelectionChanged and re-initializes the
                    // shown screen.
                    if (selected != null && !ReferenceEquals(SelectedSession, selected))
                    {
                        await SelectSession(selected);
                    }
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// The flag is set before the query, so overlapping calls from initialization and a
        /// Connected notification make only one request; it stays set even if the query throws.
        /// </summary>
        private async Task GetUnappliedIncidents()
        {
            if (_incidentManagementConnected)
            {
                return;
            }

            _incidentManagementConnected = true;
            try
            {
                await _timingServiceClient
                    .Incidents
                    .FindUnappliedIncidents(EventId);
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// The break row gets the delete and edit callbacks, and its fields are filled by
        /// MapBreakSelectionViewModel.
        /// </summary>
        private BreakSelectionViewModel CreateBreak(SessionListInfo ses)
        {
            return MapBreakSelectionViewModel(new BreakSelectionViewModel(DeleteBreak, EditBreak), ses);
        }

        private BreakSelectionViewModel AddBreak(SessionListInfo ses)
        {
            var brk = CreateBreak(ses);
            _sessions.Add(brk);
            return brk;
        }

        private SessionSelectionViewModel AddSessionOrMerge(SessionListInfo ses)
        {
            var item = CreateSessionOrMerge(ses);
            _sessions.Add(item);
            return item;
        }

        /// <summary>
        /// The delete callback depends on the row type; any type other than SessionTest or Merge
        /// throws ArgumentException, which ReloadSessionList catches, ending that reload at that
        /// row.
        /// </summary>
        private SessionSelectionViewModel CreateSessionOrMerge(SessionListInfo ses)
        {
            Func<int, Task> deleteFunc;
            switch (ses.Type)
            {
                case SessionListTypeInfo.SessionTest:
                    deleteFunc = DeleteSession;
                    break;
                case SessionListTypeInfo.Merge:
                    deleteFunc = DeleteMerge;
                    break;
                default:
                    throw new ArgumentException($"Unsupported session type {ses.Type}", nameof(ses));
            }
            
            return MapSelectedSessionViewModel(new SessionSelectionViewModel{ DeleteSessionFunc = deleteFunc }, ses);
        }

        /// <summary>
        /// Matches the first row with this id of either type, session or merge.
        /// </summary>
        private void OnSessionPrinted(int sessionId, DateTime lastPrinted)
        {
            var ses = _sessions
                .OfType<SessionSelectionViewModel>()
                .FirstOrDefault(s => s.SessionId == sessionId);

            if (ses != null)
            {
                ses.LastPrinted = lastPrinted;
            }
        }

        /// <summary>
        /// Only sends the delete request; the row disappears when the SessionDeleted notification
        /// reaches OnSessionDeleted, and failures are ignored.
        /// </summary>
        private async Task DeleteSession(int sessionid)
        {
            try
            {
                await _timingServiceClient.DeleteSession(_eventId, sessionid);
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// The merge row is removed later by OnMergeDeleted, once MergeDeleted is received.
        /// </summary>
        private async Task DeleteMerge(int mergeId)
        {
            try
            {
                await _timingServiceClient.DeleteMerge(mergeId);
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// The break row is removed by the reload that the BreakDeleted notification triggers.
        /// </summary>
        private async Task DeleteBreak(int breakId)
        {
            try
            {
                await _timingServiceClient.DeleteBreak(_eventId, breakId);
            }
            catch (Exception)
            {
                // Ignored
            }
        }

        /// <summary>
        /// Opens the edit-break flyout for this event and break id.
        /// </summary>
        private void EditBreak(int breakId)
        {
            _editBreakFlyoutViewModel.Show(EventId, breakId);
        }

        /// <summary>
        /// Flyouts are registered before the base activation and unregistered after the base
        /// deactivation, once for each activation and deactivation.
        /// </summary>
        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            _flyoutViewModels.ForEach(vm =>
                                          {
                                              _messenger.Send(new RegisterFlyout
                                                                  {
                                                                      FlyoutViewModel =
                                                                          vm
                                                                  });
                                          });

            await base.OnActivateAsync(cancellationToken);
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            _flyoutViewModels.ForEach(vm =>
                                          {
                                              _messenger.Send(new UnregisterFlyout
                                                                  {
                                                                      FlyoutViewModel =
                                                                          vm
                                                                  });
                                          });
        }

        /// <summary>
        /// Copies one service row into a session row. A race number is added to the name, so
        /// RaceNumber 3 with Name "Final" gives "R3: Final"; status comes from MapStatus and the
        /// event code from the event type's Description.
        /// </summary>
        private static SessionSelectionViewModel MapSelectedSessionViewModel(SessionSelectionViewModel ses, SessionListInfo session)
        {
            ses.SessionId = session.Id;
            ses.Type = session.Type;
            ses.EventId = session.EventId;
            ses.EventCode = session.EventType.Description();
            ses.EventStartDate = session.EventDate;
            ses.Name = session.RaceNumber.HasValue
                           ? $"R{session.RaceNumber}: {session.Name}"
                           : session.Name;
            ses.Duration = session.Duration;
            ses.ScheduledStartTime = session.ScheduledStartTime;
            ses.StartTime = session.ActualStartTime;
            ses.EndTime = session.EndTime;
            ses.LastPrinted = session.LastPrintTime;
            ses.Status = session.MapStatus();
            ses.State = session.State;
            ses.ResultVersion = session.ResultVersion;
            ses.IsCurrentlyLoadedSession = session.IsCurrentlyLoadedSession;
            ses.SessionTypeCode = session.SessionTypeCode;
            ses.NumberOfCompetitors = session.NumberOfCompetitors;
            ses.InvestigatoryState = session.CombinedInvestigatoryState;
            ses.HasUnappliedDecisions = session.HasUnappliedDecisions;

            return ses;
        }

        /// <summary>
        /// Break rows carry only id, name, scheduled start and duration.
        /// </summary>
        private static BreakSelectionViewModel MapBreakSelectionViewModel(BreakSelectionViewModel vm, SessionListInfo brk)
        {
            vm.BreakId = brk.Id;
            vm.Name = brk.Name;
            vm.ScheduledStartTime = brk.ScheduledStartTime;
            vm.Duration = brk.Duration;

            return vm;
        }

        /// <summary>
        /// Moves the currently-loaded flag between timing-session rows and moves the selection if
        /// it was on the old session. From 5 to 8, row 5 loses the flag and row 8 gains it, and if
        /// 5 was selected, 8 is selected; a new id of 0 clears every flag and selects nothing.
        /// </summary>
        private async Task OnSessionChanged(int oldSessionId, int newSessionId)
        {
            var selectSesIsCurrent = SelectedSession is SessionSelectionViewModel selectSes &&
                                     selectSes.SessionId == oldSessionId;

            SessionSelectionViewModel selectedSes = null;

            // Reads the rows through the view and snapshots them with ToList, leaving out merges
            // and breaks.
            foreach (var ses in Sessions.OfType<SessionSelectionViewModel>().Where(x => x.Type == SessionListTypeInfo.SessionTest).ToList())
            {
                // Only rows that are flagged but aren't the new session, or that are the new
                // session, are touched; the rest keep their flag.
                if ((ses.IsCurrentlyLoadedSession && ses.SessionId != newSessionId) || 
                    ses.SessionId == newSessionId)
                {
                    ses.IsCurrentlyLoadedSession = ses.SessionId == newSessionId;
                    if (ses.SessionId == newSessionId)
                    {
                        selectedSes = ses;
                    }
                }
            }

            if (selectSesIsCurrent && selectedSes != null)
            {
                await SelectSession(selectedSes);
            }
        }

        /// <summary>
        /// Rows are looked up by id across sessions and merges. An unchanged status does nothing; a
        /// known row turning Running or the default status is patched in place; any other change,
        /// or an unknown id, schedules a debounced reload that brings in fields the notification
        /// lacks, such as the end time.
        /// </summary>
        private void OnSessionStateChanged(int sessionId, SessionState newStatus, string newState, DateTime? startTime)
        {
            try
            {
                var ses = _sessions
                    .OfType<SessionSelectionViewModel>()
                    .FirstOrDefault(x => x.SessionId == sessionId);

                var status = newStatus.MapStatus();
                if ((ses == null || ses.Status != status))
                {
                    if (ses != null && (status == SessionStatus.Running || status == default(SessionStatus)))
                    {
                        ses.Status = status;
                        ses.State = newState;
                        ses.StartTime = startTime;
                    }
                    else
                    {
                        ScheduleReloadSessionList();
                    }
                }
            } 
            catch (Exception)
            {
                // Ignored.
            }
        }

        /// <summary>
        /// Only the event name is taken from the updated event info.
        /// </summary>
        private void OnEventChanged(EventInfo updatedEventInfo)
        {
            EventName = updatedEventInfo.Name;
        }

        /// <summary>
        /// Opens the add-item flyout for this event id.
        /// </summary>
        public void AddItem()
        {
            _addItemFlyoutViewModel.Show(_eventId);
        }

        /// <summary>
        /// Releases the resolution context created in the constructor; TryCloseAsync doesn't, so
        /// both are needed to release everything this instance holds.
        /// </summary>
        public void Dispose()
        { 
            _resolutionContext.Dispose();
        }
    }
}
