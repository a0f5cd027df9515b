/*
 * Holds the timing screen's grouped, sorted list of sessions and opens a timing view for whichever
 * session is selected. Sessions enter the list from four sources: the sessions of an event
 * announced over the messenger, today's sessions at initialization, a date picked in the
 * open-sessions flyout, and service notifications about added or changed events and sessions.
 * Every source maps a service SessionInfo onto a SessionSelectionViewModel through MapSession,
 * which also assigns a short event code. Subscriptions are observed on the dispatcher scheduler,
 * so changes to the bound collection happen on the UI thread.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViews;
using ObriNo.UI.CommonViews.TimingScreens;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.EventTypes;
using ObriNo.UI.Modules.Events.EventTypes.Endurance;
using ObriNo.UI.Modules.Events.Templates;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using Conductor = Caliburn.Micro.Conductor<ObriNo.UI.CommonViews.TimingScreens.TimingSessionViewModel>;

namespace ObriNo.UI.Modules.Timing
{
    public class TimingModuleViewModel : Conductor, IHasFlyouts
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IMessenger _messenger;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IResolutionContext _resolutionContext;
        private readonly ILogger _logger;
        private SessionSelectionViewModel _selectedSession;
        private readonly BindableCollection<SessionSelectionViewModel> _sessions;
        private IEditableCollectionView _sortedSessions;
        private readonly IOpenSessionsFlyoutViewModel _openSessionsFlyoutViewModel;
        private readonly ICreateEventFlyoutViewModel _createEventFlyoutViewModel;
        private readonly IEnumerable<ITemplateViewModel> _templates;
        private bool _showLogo;

        // Maintains consistent event-code per eventId
        private readonly Dictionary<int, List<int>> _eventCodeMap = Enumerable.Range(1, 25)
            .ToDictionary(k => k, v => new List<int>());

        public TimingModuleViewModel(
            ITimingServiceClient timingServiceClient,
            IMessenger messenger,
            IDispatcherScheduler dispatcherScheduler,
            IServiceLocator serviceLocator,
            ILogger logger,
            IOpenSessionsFlyoutViewModel openSessionsFlyoutViewModel,
            ICreateEventFlyoutViewModel createEventFlyoutViewModel,
            IEnumerable<ITemplateViewModel> templates)
        {
            _timingServiceClient = timingServiceClient;
            _messenger = messenger;
            _dispatcherScheduler = dispatcherScheduler;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _logger = logger;
            _openSessionsFlyoutViewModel = openSessionsFlyoutViewModel;
            _createEventFlyoutViewModel = createEventFlyoutViewModel;
            _templates = templates;

            DisplayName = "Timing";
            ShowLogo = true;
            _sessions = new BindableCollection<SessionSelectionViewModel>();
            // For a list source, the default view is a ListCollectionView, which the casts below
            // rely on. The view sorts with SessionListSort and groups by SessionDate, and
            // RemoveDaysSessions later reads each group's name as a DateTime.
            Sessions = (IEditableCollectionView)CollectionViewSource.GetDefaultView(_sessions);
            ((ListCollectionView)Sessions).CustomSort = new SessionListSort();
            ((ListCollectionView)Sessions).GroupDescriptions.Add(
                new PropertyGroupDescription("SessionDate")
            );
            // Whenever an event is opened, that event's sessions are loaded and merged into the
            // list on the UI thread.
            _messenger.Register<EventOpened>()
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(m => LoadSessions(m.EventId));

            Flyouts = new BindableCollection<IFlyoutBaseViewModel>();

            Templates = new BindableCollection<ITemplateViewModel>(_templates);
        }

        /// <summary>
        /// Service failures and exceptions are both dropped here, so the list is simply left
        /// unchanged.
        /// </summary>
        private async void LoadSessions(int eventId)
        {
            try
            {
                var args = await _timingServiceClient.GetEventSessions(eventId);
                if (args.Success)
                {
                    AddSessions(args.Sessions);
                }
            }
            catch (Exception)
            {
            }
        }

        private void AddSessions(IEnumerable<SessionInfo> sessions)
        {
            try
            {
                // Incoming sessions whose SessionId is already in the list are skipped. The rest
                // are mapped and added in StartTime order, and the view's custom sort then sets
                // their displayed position.
                _sessions.AddRange(
                    sessions
                        .Where(s => !_sessions.Any(x => x.SessionId == s.SessionId))
                        .OrderBy(s => s.ScheduledStartTime)
                        .Select(
                            s =>
                            {
                                var sessionSelectionViewModel = new SessionSelectionViewModel();
                                MapSession(s, sessionSelectionViewModel);
                                return sessionSelectionViewModel;
                            }
                        )
                        .OrderBy(x => x.StartTime)
                );
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Arrive-and-drive sessions always get "AD" and leave the map alone. For any other event,
        /// the code is the key whose list already holds the event id. Otherwise the event is added
        /// to the least-used key, with ties going to the lowest key. Example: event 42 arrives
        /// first and gets "1"; event 57 then gets "2", because key 1 now holds one id. The 26th
        /// distinct event gets "1" again, since all counts are then 1.
        /// </summary>
        private string GetEventCode(int eventId, bool isArriveAndDrive)
        {
            if (isArriveAndDrive)
            {
                return "AD";
            }

            var eventCode = _eventCodeMap
                .Where(x => x.Value.Any(e => e == eventId))
                .Select(x => x.Key)
                .FirstOrDefault();

            if (eventCode == 0)
            {
                var eventCodeListPair = _eventCodeMap
                    .OrderBy(x => x.Value.Count)
                    .ThenBy(x => x.Key)
                    .First();

                eventCodeListPair.Value.Add(eventId);

                eventCode = eventCodeListPair.Key;
            }

            return eventCode.ToString();
        }

        private void MapSession(
            SessionInfo s,
            SessionSelectionViewModel sessionSelectionViewModel)
        {
            SessionExtensions.MapSession(s, sessionSelectionViewModel);
            sessionSelectionViewModel.EventCode = GetEventCode(s.EventId, s.IsArriveAndDrive);
        }

        /// <summary>
        /// Starts as true and is switched off once a session view is activated.
        /// </summary>
        public bool ShowLogo
        {
            get => _showLogo;
            set
            {
                if (value.Equals(_showLogo))
                {
                    return;
                }

                _showLogo = value;
                NotifyOfPropertyChange();
            }
        }

        public IEditableCollectionView Sessions
        {
            get => _sortedSessions;
            private set
            {
                if (Equals(value, _sortedSessions))
                {
                    return;
                }

                _sortedSessions = value;
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// Selecting a session highlights every session of the same event through EventSelected,
        /// and sets IsSelected on that session alone. A new session id disposes the current timing
        /// view and resolves a fresh TimingSessionViewModel. Null disposes the active item and
        /// closes it.
        /// </summary>
        public SessionSelectionViewModel SelectedSession
        {
            get => _selectedSession;
            set
            {
                if (Equals(value, _selectedSession))
                {
                    return;
                }

                _selectedSession = value;
                NotifyOfPropertyChange();

                foreach (var session in _sessions)
                {
                    session.EventSelected = value != null && session.EventId == value.EventId;
                    session.IsSelected = session == value;
                }

                if (value != null)
                {
                    if (ActiveItem == null
                        || ActiveItem.SessionInfo.SessionId != value.SessionId)
                    {
                        ActiveItem.SafeDispose();

                        // The anonymous object's property names serve as named constructor
                        // arguments for the resolved view model.
                        var vm = _resolutionContext.Resolve<TimingSessionViewModel>(new
                        {
                            eventId = value.EventId,
                            sessionId = value.SessionId,
                            eventCode = value.EventCode
                        });
                        ActivateItemAsync(vm);

                        ShowLogo = false;
                    }
                }
                else
                {
                    ActiveItem.SafeDispose();
                    DeactivateItemAsync(ActiveItem, true);
                }
            }
        }

        public string Name => "Timing";

        /// <summary>
        /// A new icon view model is created on each read.
        /// </summary>
        public object Icon => new TimingIconViewModel();

        /// <summary>
        /// Gives the module's position relative to the other modules.
        /// </summary>
        public int Order => 30;

        public IObservableCollection<IFlyoutBaseViewModel> Flyouts { get; private set; }

        public IObservableCollection<ITemplateViewModel> Templates { get; private set; }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            Flyouts.Add(_openSessionsFlyoutViewModel);
            Flyouts.Add(_createEventFlyoutViewModel);

            // Both SessionStateChanged and SessionUpdated refresh the session through
            // OnSessionChanged.
            _timingServiceClient.SessionStateChanged.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnSessionChanged(x.SessionId));

            _timingServiceClient.EventAdded.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnEventAdded(x.EventId));

            _timingServiceClient.SessionAdded.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnSessionAdded(x.SessionId));

            _timingServiceClient.SessionUpdated.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnSessionChanged(x.SessionId));

            _timingServiceClient.SessionPrinted.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnSessionPrinted(x.SessionId, x.LastPrinted));

            // Today's sessions load in the background. NotAwaited passes the logger and this
            // method's name, so the task is not awaited here.
            LoadSessions(DateTime.Today).NotAwaited(_logger, nameof(OnInitializeAsync));
        }

        /// <summary>
        /// Every returned session is added through the editable view, with no check against
        /// sessions already in the list.
        /// </summary>
        private async void OnEventAdded(int eventId)
        {
            var args = await _timingServiceClient.GetEventSessions(eventId);
            if (!args.Success)
            {
                return;
            }

            foreach (var s in args.Sessions)
            {
                // AddNew creates and inserts an empty item of the collection's item type.
                // CommitNew must follow so the view can sort and group the new item once it has
                // been mapped.
                var selectionVm = (SessionSelectionViewModel)_sortedSessions.AddNew();
                MapSession(s, selectionVm);
                _sortedSessions.CommitNew();
            }
        }

        private async void OnSessionAdded(int sessionId)
        {
            var args = await _timingServiceClient.GetSession(sessionId);
            if (!args.Success)
            {
                return;
            }

            var selectionVm = (SessionSelectionViewModel)_sortedSessions.AddNew();
            MapSession(args.Session, selectionVm);
            _sortedSessions.CommitNew();
        }

        /// <summary>
        /// Notifications for sessions that are not in the list are ignored, and the service is not
        /// queried for them.
        /// </summary>
        private async void OnSessionChanged(int sessionId)
        {
            var ses = _sessions.FirstOrDefault(s => s.SessionId == sessionId);
            if (ses != null)
            {
                var args = await _timingServiceClient.GetSession(sessionId);
                if (args.Success)
                {
                    var ss = SelectedSession;
                    // Wrapping the remap in EditItem and CommitEdit lets the view re-sort and
                    // regroup the item if its start time or date changed.
                    Sessions.EditItem(ses);
                    MapSession(args.Session, ses);
                    Sessions.CommitEdit();

                    // The selection captured before the edit is assigned again. The setter ignores
                    // equal values, so this only has an effect if the edit changed the selection.
                    SelectedSession = ss;
                }
            }
        }

        private void OnSessionPrinted(int sessionId, DateTime lastPrinted)
        {
            var ses = _sessions.FirstOrDefault(s => s.SessionId == sessionId);

            if (ses != null)
            {
                ses.LastPrinted = lastPrinted;
            }
        }

        /// <summary>
        /// The query covers one whole day. For example, 14:30 on a given day becomes midnight of
        /// that day up to midnight of the next.
        /// </summary>
        public async Task LoadSessions(DateTime date)
        {
            var response = await _timingServiceClient.FindSessions(date.Date, date.Date.AddDays(1));
            if (response.Success && response.Sessions != null)
            {
                AddSessions(response.Sessions);
            }
        }

        /// <summary>
        /// When the flyout is dismissed by cancellation, a TaskCanceledException results, and
        /// nothing is loaded.
        /// </summary>
        public async void OpenSessions()
        {
            try
            {
                var date = await _openSessionsFlyoutViewModel.Show();
                await LoadSessions(date);
            }
            catch (TaskCanceledException)
            {
                // nothing to do here
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the create-event flyout for the chosen template. All other arguments are empty or
        /// default, and the completion callback does nothing.
        /// </summary>
        public void CreateSessions(ITemplateViewModel template)
        {
            _createEventFlyoutViewModel.Show(
                template,
                null,
                DateTime.MinValue,
                null,
                0,
                "",
                null,
                () => { }
            );
        }

        /// <summary>
        /// The group name is the SessionDate value used for grouping in the constructor. The
        /// matching sessions are copied to a list first, because removing them through the view
        /// changes the collection being filtered.
        /// </summary>
        public void RemoveDaysSessions(CollectionViewGroup ctx)
        {
            var date = (DateTime)ctx.Name;

            foreach (var s in _sessions
                         .Where(s => s.SessionDate == date)
                         .ToList())
            {
                Sessions.Remove(s);
            }
        }

        /// <summary>
        /// Sessions that have a start time come first, in ascending order, and those without one go
        /// last. Example: x has no time and y is 10:00, so the result is 1 and x sorts after y.
        /// When neither has a time, they are treated as equal.
        /// </summary>
        public class SessionListSort : IComparer
        {
            public int Compare(object x, object y)
            {
                var sessionX = x as SessionSelectionViewModel;
                var sessionY = y as SessionSelectionViewModel;

                DateTime? xTime = sessionX?.StartTime;
                DateTime? yTime = sessionY?.StartTime;

                if (xTime != null || yTime != null)
                {
                    if (xTime == null)
                    {
                        return 1;
                    }

                    return yTime == null ? -1 : xTime.Value.CompareTo(yTime.Value);
                }

                return 0;
            }
        }
    }
}
