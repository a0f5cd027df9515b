/*
 * Drives the home screen of the events module, which shows three things: the events on a selected
 * day, bookings found by an import search, and the event templates used to create new events.
 * OnInitialize subscribes to timing-service and messenger notifications, each marshalled onto the
 * dispatcher, then loads templates and highlighted event dates and asks the service to
 * resynchronize. OnActivate registers the three flyouts, reloads the day's events if changes were
 * flagged while the screen was inactive, and reloads import settings and bookings. Selecting a
 * booking feeds its ExternalId, promoter and date into the template create functions, which pass
 * them to the create-event flyout and then clear the selection. The last search parameters, the
 * current timing event id and the pending-changes flag are shared between these paths.
 */
using ObriNoService.Contracts.Command.Import;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
 using System.ComponentModel;
 using System.Reactive.Linq;
 using System.Windows.Data;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.UI.Controls;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.Flyouts;
using ObriNo.UI.Modules.Events.Templates;
using ObriNo.UI.Modules.Events.Templates.Standard;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Notification;
 using System.Windows.Threading;
 using ObriNo.Core;
 using ObriNo.Core.Infrastructure;
 using ObriNo.Core.Infrastructure.Logging;
 using Caliburn.Micro;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    /// <summary>
    /// Acts as a permanent tab: IsCloseable always returns false, and IsCurrentEvent always reads
    /// false and ignores assignments.
    /// </summary>
    public class HomeEventViewModel : ScreenEx, IEventViewModel
    {
        readonly ICreateEventFlyoutViewModel _createEventViewModel;
        readonly IDispatcherScheduler _dispatcherScheduler;
        readonly IImportEventFlyoutViewModel _importEventFlyoutViewModel;
        readonly IMessenger _messenger;
        private readonly ILogger _logger;
        readonly ISearchBookedEventsFlyoutViewModel _searchBookedEventsFlyout;
        readonly IServiceLocator _serviceLocator;
        readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// Collects every subscription made in OnInitialize.
        /// </summary>
        readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private string _bookedEventsError;
         /// <summary>
         /// Holds the EventId of the session reported by SessionChanged, or 0 when that session is
         /// null. UpdateEventViewModel compares each row against it to set IsCurrent.
         /// </summary>
         private int _currentTimingEventId;
         /// <summary>
         /// Set only when LoadBookedEvents gets a successful settings result. Until then
         /// ImportFromFile and SearchForBookedEvents read members of a null reference, and their
         /// empty catch blocks swallow the exception.
         /// </summary>
         private ImportSettingsInfo _defaultSearchSettings;
         private IList<HighlightedDate> _eventDates;
         /// <summary>
         /// Set by OnEventSessionUpdated while the screen is inactive, read by OnActivate, and
         /// cleared by LoadEvents after a successful reload.
         /// </summary>
         private bool _hasChanges;
         /// <summary>
         /// True between OnActivate and OnDeactivate. Session notifications either refresh a row
         /// immediately or only set _hasChanges, depending on this flag.
         /// </summary>
         private bool _isActive;
         private string _noBookedEventsMessage;
        private string _noEventsMessage;
         private DateTime _selectedDate;
         private bool _showBookedEventsError;
         private bool _showBookedEventsPanel;
         private bool _showLoadingBookedEventsMessage;
         private bool _showNoBookedEventsMessage;
         private bool _showNoEventsMessage;
         /// <summary>
         /// These three fields record the arguments of the latest SearchBookedEvents call so
         /// ReloadBookedEvents can repeat it. Before any search they are 0 and DateTime.MinValue.
         /// </summary>
         private int _lastSearchedPromoterId;
         private DateTime _lastSearchStartDate;
         private DateTime _lastSearchEndDate;

        public HomeEventViewModel(ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler,
            IMessenger messenger,
            ILogger logger,
            ICreateEventFlyoutViewModel createEventViewModel,
            IImportEventFlyoutViewModel importEventFlyoutViewModel,
            ISearchBookedEventsFlyoutViewModel searchBookedEventsFlyout,
            IServiceLocator serviceLocator)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _messenger = messenger;
            _logger = logger;
            _createEventViewModel = createEventViewModel;
            _importEventFlyoutViewModel = importEventFlyoutViewModel;
            _searchBookedEventsFlyout = searchBookedEventsFlyout;
            _serviceLocator = serviceLocator;

            Events = new BindableCollection<EventViewModel>();
            BookedEvents = new BindableCollection<EventBookingViewModel>();
            EventDates = new BindableCollection<HighlightedDate>();

            // Assigning through the property rather than the field lets the setter start loading
            // today's events.
            SelectedDate = DateTime.Today;

            // The panel stays hidden until LoadBookedEvents reads the import settings and finds
            // import enabled.
            ShowBookedEventsPanel = false;
        }

       public object Icon
       {
           // A new icon view model is created on every read.
           get { return new HomeEventIconViewModel(); }
       }

       /// <summary>
       /// Null until OnInitialize creates it, together with its view.
       /// </summary>
       public IObservableCollection<EventTemplateSelectionViewModel> Templates { get; private set; }

       /// <summary>
       /// The default collection view over Templates. OnInitialize sets its sort, and LoadTemplates
       /// sets its grouping.
       /// </summary>
       public ListCollectionView TemplatesView { get; private set; }

       public IObservableCollection<EventViewModel> Events { get; }

       public IObservableCollection<EventBookingViewModel> BookedEvents { get; }

        public IList<HighlightedDate> EventDates
        {
            get { return _eventDates; }
            set { Set(ref _eventDates, value); }
        }
        public DateTime SelectedDate
        {
            get { return _selectedDate; }
            set
            {
                var now = DateTime.Now;
                var dt = value.Date==DateTime.Today && value.TimeOfDay==TimeSpan.Zero
                    ? value.Add(now.TimeOfDay) : value;
                
                // Only the date part is stored, and LoadEvents starts only when the stored day
                // actually changes. Picking another time on the same day therefore does not
                // reload. The load runs without being awaited, and its errors are handed to the
                // logger.
                if (Set(ref _selectedDate, dt.Date)) LoadEvents(value).NotAwaited(_logger); 
            }
        }

        public string CreateEventHeader
        {
            get
            {
                // The header is computed from the selection and has no backing field, so
                // SearchBookedEvents and SelectEvent raise its change notification by hand.
                if (!BookedEvents.Any(x => x.Selected)) return "Add new event";

                return "Click on event type to complete import";
            }
        }

        public string NoEventsMessage
        {
            get { return _noEventsMessage; }
            set { Set(ref _noEventsMessage, value); }
        }
        public bool ShowNoEventsMessage
        {
            get { return _showNoEventsMessage; }
            set { Set(ref _showNoEventsMessage, value); }
        }
        public bool ShowBookedEventsPanel
        {
            get { return _showBookedEventsPanel; }
            set { Set(ref _showBookedEventsPanel, value); }
        }

        public string NoBookedEventsMessage
        {
            get { return _noBookedEventsMessage; }
            set { Set(ref _noBookedEventsMessage, value); }
        }

        public string BookedEventsError
        {
            get { return _bookedEventsError; }
            set { Set(ref _bookedEventsError, value); }
        }

        public bool ShowBookedEventsError
        {
            get { return _showBookedEventsError; }
            set { Set(ref _showBookedEventsError, value); }
        }

        public bool ShowLoadingBookedEventsMessage
        {
            get { return _showLoadingBookedEventsMessage; }
            set { Set(ref _showLoadingBookedEventsMessage, value); }
        }

        public bool ShowNoBookedEventsMessage
        {
            get { return _showNoBookedEventsMessage; }
            set { Set(ref _showNoBookedEventsMessage, value); }
        }

        /// <summary>
        /// Returns the first selected booking as (ExternalId, PromoterId, Date), or null when none
        /// is selected. The create methods read it as Item1, Item3 and Item2.
        /// </summary>
        private Tuple<string, int, DateTime> SelectedBookingInfo => BookedEvents.Where(x => x.Selected)
            .Select(x => Tuple.Create(x.ExternalId, x.PromoterId, x.Date)).FirstOrDefault();

        public int EventId { get; set; }

        public string EventName { get; set; }

        public bool IsCloseable
        {
            get { return false; }
        }

        public bool IsCurrentEvent
        {
            get { return false; }
            set { }
        }

        protected override async void OnInitialize()
        {
            base.OnInitialize();

            // The date filter runs before ObserveOn, so only events dated on the currently shown
            // day are marshalled to OnEventAdded.
            _subscriptions.Add(_timingServiceClient.EventAdded
                .Where(e => e.EventDate.Date == SelectedDate.Date)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await OnEventAdded(e.EventId); }));
            // Updates are not filtered here. OnEventUpdated ignores ids that are not in the list.
            _subscriptions.Add(_timingServiceClient.EventUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(e => { OnEventUpdated(e.EventId, e.NewEventInfo); }));
            _subscriptions.Add(_timingServiceClient.EventDeleted
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await OnEventDeleted(e.EventId); }));
            // A database restore triggers a full reload through OnDatabaseRestored.
            _subscriptions.Add(_timingServiceClient.DatabaseRestored
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await OnDatabaseRestored(); }));
            // Events is read here on the dispatcher, after marshalling the notification.
            // Sessions of events that are not listed are ignored.
            _subscriptions.Add(_timingServiceClient.SessionStateChanged
                .ObserveOn(_dispatcherScheduler)
                .Where(s => Events.Any(e => e.EventId == s.EventId))
                .Subscribe(async e => { await OnEventSessionUpdated(e.EventId); }));
            _subscriptions.Add(_timingServiceClient.SessionUpdated
                .ObserveOn(_dispatcherScheduler)
                .Where(s => Events.Any(e => e.EventId == s.EventId))
                .Subscribe(async e => { await OnEventSessionUpdated(e.EventId); }));
            // A change of current session only re-flags IsCurrent on the existing rows and does
            // not query the service.
            _subscriptions.Add(_timingServiceClient.SessionChanged
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(e => { OnCurrentSessionChanged(e.Session); }));
            // Changes to external events rerun the last booking search with its saved parameters.
            _subscriptions.Add(_timingServiceClient.ExternalEventsChanged
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await ReloadBookedEvents(); }));

            // An OpenEvent message sent through the messenger opens the event through the parent
            // module.
            _subscriptions.Add(_messenger.Register<OpenEvent>()
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await OpenEvent(e.EventId); }));

            // Any add, update or delete of a template reloads the whole template list, bypassing
            // the cache.
            _subscriptions.Add(_timingServiceClient.EventTemplateAdded
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await LoadTemplates(forceRefresh: true); }));
            _subscriptions.Add(_timingServiceClient.EventTemplateUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await LoadTemplates(forceRefresh: true); }));
            _subscriptions.Add(_timingServiceClient.EventTemplateDeleted
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async e => { await LoadTemplates(forceRefresh: true); }));

            // Templates and their view are built before the first LoadTemplates below, which
            // clears and fills them.
            Templates = new BindableCollection<EventTemplateSelectionViewModel>();
            TemplatesView = (ListCollectionView)CollectionViewSource.GetDefaultView(Templates);
            // The view sorts templates by Sequence through EventTemplateSort, whatever order they
            // are added in.
            TemplatesView.CustomSort = new EventTemplateSort();

            // Templates load from the cache first, then the highlighted dates. Resynchronize runs
            // last, once all subscriptions above are in place.
            await LoadTemplates(forceRefresh: false);
            await GetEventDates(); 
            await _timingServiceClient.Resynchronize();

        }
         private async Task GetEventDates()
         {
             try
             {
                 // The list is emptied first, so a failed result or an exception leaves no
                 // highlighted dates rather than stale ones.
                 EventDates = new HighlightedDate[] { };

                 var result = await _timingServiceClient.GetEventDates();
                 if (!result.Success) return;

                 // Each returned date is highlighted with an empty label.
                 EventDates = result.EventDates.Select(d => new HighlightedDate(d, String.Empty)).ToList();
             }
             catch (Exception)
             {
             }
         }

        protected override async void OnActivate()
        {
            base.OnActivate();

            // Each activation registers the same three flyouts that OnDeactivate unregisters, so
            // the two calls stay paired.
            _isActive = true;
            _messenger.Send(new RegisterFlyout { FlyoutViewModel = _createEventViewModel });
            _messenger.Send(new RegisterFlyout { FlyoutViewModel = _importEventFlyoutViewModel });
            _messenger.Send(new RegisterFlyout { FlyoutViewModel = _searchBookedEventsFlyout });

            // The day's events reload only when a session notification arrived while inactive.
            // Bookings reload on every activation, which also rereads the import settings.
            if (_hasChanges)
            {
                await LoadEvents(SelectedDate);
            }
            await LoadBookedEvents();
        }
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            _isActive = false;
            _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _createEventViewModel });
            _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _importEventFlyoutViewModel });
            _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _searchBookedEventsFlyout });
        }

        private async Task LoadTemplates(bool forceRefresh)
        {
            try
            {
                // forceRefresh is false on the first load and true after template notifications
                // and database restores.
                var result = await _timingServiceClient.Templates.GetEventTemplates(forceRefresh);
                if (!result.Success) return;

                // The list and its grouping are cleared only after a successful result. A failed
                // result leaves the previous templates in place.
                Templates.Clear();
                TemplatesView.GroupDescriptions.Clear();
                Templates.AddRange(result.Templates.OrderBy(x=>x.Sequence).Select(x =>
                {
                    // For any event type not handled in the switch, CreateEvent stays null.
                    Func<EventTemplateSelectionViewModel, Action, Task> createFunc = null;
                    switch (x.EventType)
                    {
                        case EventType.ArriveAndDrive:
                            createFunc = CreateArriveAndDrive;
                            break;
                        case EventType.Endurance:
                            createFunc = CreateEndurance;
                            break;
                        case EventType.GrandPrix:
                            createFunc = CreateGP;
                            break;
                        case EventType.Empty:
                            createFunc = CreateEmptyEvent;
                            break;
                        case EventType.General:
                            createFunc = CreateGeneralEvent;
                            break;
                        case EventType.Composite:
                            createFunc = CreateCompositeEvent;
                            break;
                    }

                    return new EventTemplateSelectionViewModel
                    {
                        GroupName = x.GroupName,
                        TemplateName = x.Name,
                        EventType = x.EventType,
                        Sequence = x.Sequence,
                        TemplateId = x.Id,
                        TemplateData = x.TemplateParameters,
                        CreateEvent = createFunc
                    };
                }));

                // Grouping by GroupName is added only when at least one template has a non-blank
                // group name. Otherwise the view shows a flat list sorted by Sequence.
                if (Templates.Any(t => !String.IsNullOrWhiteSpace(t.GroupName)))
                {
                    TemplatesView.GroupDescriptions.Add(new PropertyGroupDescription { PropertyName = "GroupName" });
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task OnEventAdded(int eventId)
        {
            // The new event is appended at the end of the list rather than placed in StartTime
            // order, as LoadEvents would place it. The booking search then reruns.
            var result = await _timingServiceClient.FindEvent(eventId);
            if (result.Success)
            {
                Events.Add(MapEvent(result.Event));
            }

            await ReloadBookedEvents();

            // The empty-list message is hidden even when FindEvent failed.
            ShowNoEventsMessage = false;
        }
        private async Task OnEventSessionUpdated(int eventId)
        {
            try
            {
                // While the screen is active the single event is refetched and its row updated.
                // While inactive, the change is only flagged, and OnActivate later reloads the
                // whole day.
                if (_isActive)
                {
                    var result = await _timingServiceClient.FindEvent(eventId);
                    if (result.Success)
                    {
                        var session = result.Event;
                        // The full event info is passed to OnEventUpdated, which rewrites the
                        // matching row in place.
                        if (session != null) OnEventUpdated(eventId, session);
                    }
                }
                else
                {
                    _hasChanges = true;
                }
            }
            catch (Exception)
            {
            }
        }

         private void OnCurrentSessionChanged(SessionInfo session)
         {
             // With a null session the id becomes 0, so a row is marked current only if its
             // EventId is 0.
             _currentTimingEventId = session?.EventId ?? 0;

             foreach (var evt in Events)
             {
                 // Every listed row is rewritten, which clears the flag on the row that was
                 // current before.
                 evt.IsCurrent = _currentTimingEventId == evt.EventId;
             }
         }

         private void OnEventUpdated(int eventId, EventInfo newEventInfo)
        {
            // Ids not in the current day's list are ignored.
            var vm = Events.FirstOrDefault(e => e.EventId == eventId);
            if (vm != null)
            {
                UpdateEventViewModel(vm, newEventInfo);
            }
        }
        private async Task OnEventDeleted(int eventId)
        {
            var vm = Events.FirstOrDefault(e => e.EventId == eventId);
            if (vm != null)
            {
                // The booking search reruns even when the deleted id was not listed.
                Events.Remove(vm);
            }
            await ReloadBookedEvents();
        }
        private async Task OnDatabaseRestored()
        {
            // The restore reload runs in order: templates from the service, the selected day's
            // events, bookings, highlighted dates, then a resynchronize.
            await LoadTemplates(true);
            await LoadEvents(SelectedDate);
            await ReloadBookedEvents();
            await GetEventDates();
            await _timingServiceClient.Resynchronize();
        }

        private async Task LoadEvents(DateTime value)
        {
            // The message is hidden up front and shown again at the end only if the list is still
            // empty.
            ShowNoEventsMessage = false;

            DateTime from = value.Date;
            // The query covers the selected day from midnight to the next midnight, whatever time
            // of day value carries.
            var result = await _timingServiceClient.FindEvents(from, from.AddDays(1));
            if (result.Success)
            {

                // The list is replaced, sorted by StartTime, only on success. A failed result
                // keeps the previous rows, and the message appears only if those rows are empty
                // too.
                Events.Clear();
                Events.AddRange(result.Events
                    .OrderBy(x=>x.StartTime)
                    .Select(MapEvent));
                _hasChanges = false;
            }

            if (Events.Count < 1)
            {
                ShowNoEventsMessage = true;
                // The date is shown as a two-digit day, an abbreviated month name and a four-digit
                // year.
                NoEventsMessage = $"No events found for {value:dd MMM yyyy}";
            }
        }

        public async Task ImportFromFile()
        {
            try
            {
                // Opens the import flyout with the configured promoter, no external id, today's
                // date and DateTime.MinValue as the last import time. The completion callback does
                // nothing and returns a finished task.
                await _importEventFlyoutViewModel.Show(_defaultSearchSettings.PromoterId, null, DateTime.Today, true, false,DateTime.MinValue, () => Task.FromResult(true));
            }
            catch (Exception)
            {
            }
        }
        public async Task ReloadBookedEvents()
        {
            try
            {
                // Repeats the last search with its saved promoter and range, whether that search
                // came from LoadBookedEvents or from the search flyout.
                await SearchBookedEvents(_lastSearchedPromoterId, _lastSearchStartDate, _lastSearchEndDate);
            }
            catch (Exception)
            {
            }
        }
        public async Task SearchForBookedEvents()
        {
            try
            {
                // The range runs from the start of the day StartOffset days ago to the last second
                // of the day EndOffset days ahead. With offsets 7 and 14, it covers 00:00:00 seven
                // days back to 23:59:59 fourteen days ahead.
                var from = DateTime.Today.Subtract(TimeSpan.FromDays(_defaultSearchSettings.SearchStartDateOffset));
                var to = DateTime.Today.Add(TimeSpan.FromDays(_defaultSearchSettings.SearchEndDateOffset))
                    .AddDays(1).Subtract(TimeSpan.FromSeconds(1));
                // SearchBookedEvents is passed as the flyout's search callback, so a search made
                // there fills this panel and becomes the last search.
                await _searchBookedEventsFlyout.Show(_defaultSearchSettings.PromoterId, from, to, SearchBookedEvents);
            }
            catch (Exception)
            {
            }
        }

        private async Task SearchBookedEvents(int promoterId, DateTime from, DateTime to)
        {
            // The loading flag is raised and the other two messages are hidden before the call.
            // The finally block always lowers the loading flag.
            ShowLoadingBookedEventsMessage = true;
            ShowNoBookedEventsMessage = false;
            ShowBookedEventsError = false;

            // Parameters are saved before the call, so ReloadBookedEvents repeats this search even
            // if it fails.
            _lastSearchedPromoterId = promoterId;
            _lastSearchStartDate = from;
            _lastSearchEndDate = to;

            try
            {
                var result = await _timingServiceClient.Import.FindEvents(promoterId, from, to, false);

                if (result.Success)
                {
                    // Duplicate ExternalIds collapse to their first occurrence. Results with ids
                    // A, A, B yield two rows, A and B.
                    var events = result.Events.GroupBy(e => e.ExternalId).Select(e => e.First()).ToList();
                    // Existing rows are reused in place: extra rows are dropped from the end and
                    // missing rows are appended. Selection follows the booking's ExternalId,
                    // not the row position.
                    var selectedId = SelectedBookingInfo?.Item1;
                    while (BookedEvents.Count > events.Count)
                    {
                        BookedEvents.RemoveAt(BookedEvents.Count - 1);
                    }

                    for (int i = 0; i < events.Count; i++)
                    {
                        while (BookedEvents.Count <= i)
                        {
                            BookedEvents.Add(new EventBookingViewModel());
                        }
                        UpdateBookedEvent(events[i], BookedEvents[i], promoterId);
                        BookedEvents[i].Selected = selectedId != null && BookedEvents[i].ExternalId == selectedId;
                    }
                    // Selection may have moved or vanished during the update, so the header is
                    // refreshed.
                    NotifyOfPropertyChange(nameof(CreateEventHeader));
                    // The no-bookings message is shown only after a successful search that returns
                    // nothing.
                    if (BookedEvents.Count == 0)
                    {
                        NoBookedEventsMessage = "No bookings found";
                        ShowNoBookedEventsMessage = true;
                    }
                }
                else
                {
                    // A failed result and a thrown exception both empty the rows and show an
                    // error. The exception path prefixes its message.
                    BookedEvents.Clear();
                    BookedEventsError = result.Error;
                    ShowBookedEventsError = true;
                }
            }
            catch (Exception ex)
            {
                BookedEvents.Clear();
                BookedEventsError = $"Error loading bookings: {ex.Message}";
                ShowBookedEventsError = true;
            }
            finally
            {
                ShowLoadingBookedEventsMessage = false;
            }
        }

        private void UpdateBookedEvent(ImportEventInfo e, EventBookingViewModel vm, int promoterId)
        {
            // Every field is overwritten, including the import callback, so a reused row carries
            // nothing from the booking it showed before.
            vm.ExternalId = e.ExternalId;
            vm.Key = e.Key;
            vm.Name = e.Name;
            vm.Date = e.DateTime;
            vm.Circuit = e.Circuit;
            vm.TemplateName = e.TemplateName;
            // The promoter comes from the search arguments, not from the booking data.
            vm.PromoterId = promoterId;
             // The lambda captures this booking's data. Bookings of type Club open the import
             // flyout. Any other type toggles selection, and its template may then start event
             // creation.
             vm.ImportEventFunc = eid => e.ImportEventType == EventType.Club
                                             ? ImportEvent(promoterId, eid, e.DateTime, e.HasBeenImported,e.EventId,e.EventCreationDateTime)
                                             : this.SelectEvent(eid);
            vm.HasBeenImported = e.HasBeenImported;
            vm.ImportDateTime = e.EventCreationDateTime;
            vm.BookedEventType = e.BookedEventType;
        }
        /// <summary>
        /// Toggles a booking. Clicking an unselected row selects it and deselects all others, and
        /// clicking the selected row deselects it. With A selected, clicking B leaves only B
        /// selected, and clicking B again leaves none.
        /// </summary>
        private Task SelectEvent(string externalId)
        {
            EventBookingViewModel selected = null;
            foreach (var evt in BookedEvents)
            {
                evt.Selected = evt.ExternalId == externalId && !evt.Selected;
                if (evt.Selected) selected = evt;
            }

            // When the newly selected booking names a loaded template, that template's create flow
            // starts at once. Its callback re-selects this booking.
            if (selected != null && !String.IsNullOrWhiteSpace(selected.TemplateName))
            {
                var template = Templates.FirstOrDefault(t => t.TemplateName == selected.TemplateName);
                if (template != null) template.CreateEvent(template, () => { selected.Selected = true; });
            }

            NotifyOfPropertyChange(nameof(CreateEventHeader));

            // The work is synchronous, so a completed task is returned to fit the callback
            // signature.
            return Task.FromResult(true);
        }

        private async Task LoadBookedEvents()
        {
            try
            {
                // Settings are reread on each activation. Panel visibility follows the
                // import-enabled flag, and the default search runs only when import is enabled.
                var result = await _timingServiceClient.Import.GetImportSettings();
                if (result.Success)
                {
                    _defaultSearchSettings = result.Settings;
                    ShowBookedEventsPanel = result.Settings.IsImportEnbled;

                    if (result.Settings.IsImportEnbled)
                    {
                        var from = DateTime.Today.Subtract(TimeSpan.FromDays(_defaultSearchSettings.SearchStartDateOffset));
                        var to = DateTime.Today.Add(TimeSpan.FromDays(_defaultSearchSettings.SearchEndDateOffset))
                            .AddDays(1).Subtract(TimeSpan.FromSeconds(1));

                        await SearchBookedEvents(_defaultSearchSettings.PromoterId, from, to);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both MapEvent overloads create a row for one event id and wire its delete action to
        /// DeleteEvent. They differ only in the source type.
        /// </summary>
        private EventViewModel MapEvent(EventListInfo e)
        {
            return UpdateEventViewModel(new EventViewModel
            {
                EventId = e.EventId,
                DeleteEventFunc = DeleteEvent
            }, e);
        }

        private EventViewModel MapEvent(EventInfo e)
        {
            return UpdateEventViewModel(new EventViewModel
            {
                EventId = e.EventId,
                DeleteEventFunc = DeleteEvent
            }, e);
        }

        /// <summary>
        /// StartTime falls back to EventDate when no start time is set. IsCurrent is recomputed
        /// against the current timing event id.
        /// </summary>
        private EventViewModel UpdateEventViewModel(EventViewModel vm, EventListInfo e)
        {
            vm.EventName = e.Name;
            vm.EventType = e.EventType.Description();
            vm.StartTime = e.StartTime ?? e.EventDate;
            vm.IsStarted = e.IsStarted;
            vm.IsComplete = e.IsComplete;
            vm.IsCurrent = e.EventId == _currentTimingEventId;
            return vm;
        }
        private EventViewModel UpdateEventViewModel(EventViewModel vm, EventInfo e)
        {
            vm.EventName = e.Name;
            vm.EventType = e.EventType.Description();
            vm.StartTime = e.StartTime ?? e.EventDate;
            vm.IsStarted = e.IsStarted;
            vm.IsComplete = e.IsComplete;
            vm.IsCurrent = e.EventId == _currentTimingEventId;
            return vm;
        }

        private async Task ImportEvent(int promoterId, string externalEventId, DateTime externalEventDate, bool hasBeenImported, int eventId, DateTime lastImportDateTime)
        {
            try
            {
                // The event id captured from the booking data is opened once the import flyout
                // finishes.
                await _importEventFlyoutViewModel.Show(promoterId, externalEventId, externalEventDate, false, hasBeenImported, lastImportDateTime, () => OpenEvent(eventId));
            }
            catch (Exception)
            {
            }
        }

        private async Task DeleteEvent(int id)
        {
            try
            {
                // The row is not removed here. It leaves the list only when an EventDeleted
                // notification reaches OnEventDeleted.
                var result = await _timingServiceClient.DeleteEvent(id);
            }
            catch (Exception)
            {
            }
        }

         public async Task OpenItem(EventViewModel item)
         {
             if (item!=null)
             {
                 await OpenEvent(item.EventId);
             }
         }

        private async Task OpenEvent(int eventId)
         {
             // Opening happens only when the parent is an EventsModuleViewModel. Otherwise the
             // call does nothing.
             var parent = Parent as EventsModuleViewModel;
             if (parent != null)
             {
                 await parent.OpenEvent(eventId);
             }
         }

        private async Task CreateArriveAndDrive(EventTemplateSelectionViewModel templateSelection, Action changeTemplate)
        {
            // Each create method resolves a fresh template view model and passes the selected
            // booking's ExternalId, promoter and date to the create flyout, or today's date when
            // nothing is selected. The selection is cleared after the flyout's task completes.
            var evt = _serviceLocator.RootResolutionContext.Resolve<ArriveAndDriveTemplateViewModel>();
            var info = SelectedBookingInfo;
            await _createEventViewModel.Show(evt, info?.Item1, info?.Item3 ?? DateTime.Today, info?.Item2, templateSelection.TemplateId, templateSelection.TemplateName, templateSelection.TemplateData, changeTemplate);
            ClearBookedEvent();
        }

        private async Task CreateEmptyEvent(EventTemplateSelectionViewModel templateSelection, Action changeTemplate)
        {
            var evt = _serviceLocator.RootResolutionContext.Resolve<StandardEventTemplateViewModel>();
            var info = SelectedBookingInfo;
            await _createEventViewModel.Show(evt, info?.Item1, info?.Item3 ?? DateTime.Today, info?.Item2, templateSelection.TemplateId, templateSelection.TemplateName, templateSelection.TemplateData, changeTemplate);
            ClearBookedEvent();
        }

        private async Task CreateGeneralEvent(EventTemplateSelectionViewModel templateSelection, Action changeTemplate)
        {
            var evt = _serviceLocator.RootResolutionContext.Resolve<GeneralEventTemplateViewModel>();
            var info = SelectedBookingInfo;
            await _createEventViewModel.Show(evt, info?.Item1, info?.Item3 ?? DateTime.Today, info?.Item2, templateSelection.TemplateId, templateSelection.TemplateName, templateSelection.TemplateData, changeTemplate);
            ClearBookedEvent();
        }

        private async Task CreateCompositeEvent(EventTemplateSelectionViewModel templateSelection, Action changeTemplate)
        {
            // The composite template receives the current Templates collection as its constructor
            // argument named templates. It ignores any selected booking and always starts from
            // today.
            var evt = _serviceLocator.RootResolutionContext.Resolve<CompositeEventTemplateViewModel>(new { templates = Templates });
            await _createEventViewModel.Show(evt, null, DateTime.Today, null, templateSelection.TemplateId, templateSelection.TemplateName, templateSelection.TemplateData, changeTemplate);
            ClearBookedEvent();
        }

        private async Task CreateEndurance(EventTemplateSelectionViewModel templateSelection, Action changeTemplate)
        {
            var evt = _serviceLocator.RootResolutionContext.Resolve<EnduranceTemplateViewModel>();
            var info = SelectedBookingInfo;
            await _createEventViewModel.Show(evt, info?.Item1, info?.Item3 ?? DateTime.Today, info?.Item2, templateSelection.TemplateId, templateSelection.TemplateName, templateSelection.TemplateData, changeTemplate);
            ClearBookedEvent();
        }
        private async Task CreateGP(EventTemplateSelectionViewModel templateSelection, Action changeTemplate)
        {
            var evt = _serviceLocator.RootResolutionContext.Resolve<GrandPrixTemplateViewModel>();
            var info = SelectedBookingInfo;
            await _createEventViewModel.Show(evt, info?.Item1, info?.Item3 ?? DateTime.Today, info?.Item2, templateSelection.TemplateId, templateSelection.TemplateName, templateSelection.TemplateData, changeTemplate);
            ClearBookedEvent();
        }

        void ClearBookedEvent()
        {
            // Deselects every booking. Callers do not refresh CreateEventHeader afterwards.
            if (BookedEvents != null)
            {
                foreach (var e in BookedEvents)
                {
                    e.Selected = false;
                }
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Orders templates by ascending Sequence, and equal sequences compare as 0. Items that are
        /// not EventTemplateSelectionViewModel make the cast throw.
        /// </summary>
        public class EventTemplateSort : IComparer
        {
            public int Compare(object x, object y)
            {
                EventTemplateSelectionViewModel tx = (EventTemplateSelectionViewModel)x;
                EventTemplateSelectionViewModel ty = (EventTemplateSelectionViewModel)y;

                return (tx.Sequence).CompareTo(ty.Sequence);
            }
        }
     }
}
