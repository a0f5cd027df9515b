/*
 * Lets the user put event competitors into one timing session, either by picking from a filtered,
 * sorted list or by copying entries from another standard session of the same event. Show stores
 * the event and session ids, opens the flyout and loads the competitor and session lists from the
 * timing service. While the flyout is open, a subscription to competitor-added notifications for
 * this session keeps each row's in-session flag current. The add commands build id arrays from the
 * loaded list and send them in a single service call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Comparers;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class SelectCompetitorFlyoutViewModel : FlyoutBaseViewModel, ISelectCompetitorFlyoutViewModel
    {
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly BindableCollection<EventCompetitorViewModel> _eventCompetitors;
        private readonly MultiSelectCollectionView<EventCompetitorViewModel> _eventCompetitorsList;
        private readonly ILogger _logger;
        private readonly ITimingServiceClient _timingServiceClient;
        private IDisposable _competitorAdded;
        private int _eventId;
        private bool _isTeamEvent;
        private EventCompetitorViewModel _selectedEventCompetitor;
        private SessionListInfo _selectedSession;
        private int _sessionId;
        private bool _showAllCompetitors;

        public SelectCompetitorFlyoutViewModel(
            ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatchedScheduler,
            ILogger logger
        )
            : base("SelectCompetitor", "Select competitors", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatchedScheduler;
            _logger = logger;
            _eventCompetitors = new BindableCollection<EventCompetitorViewModel>();
            _eventCompetitorsList = new MultiSelectCollectionView<EventCompetitorViewModel>(_eventCompetitors);
            // Changes to the multi-selection are the only signal that CanAddSelected may have
            // changed, so without this the AddSelected guard would not refresh.
            _eventCompetitorsList.SelectedItems.CollectionChanged += (s, e) => NotifyOfPropertyChange(nameof(CanAddSelected));
            Sessions = new BindableCollection<SessionListInfo>();
        }

        public IMultiSelectCollectionView EventCompetitors => _eventCompetitorsList;

        public IObservableCollection<SessionListInfo> Sessions { get; }

        public EventCompetitorViewModel SelectedEventCompetitor
        {
            get => _selectedEventCompetitor;
            set
            {
                if (Equals(value, _selectedEventCompetitor))
                {
                    return;
                }

                _selectedEventCompetitor = value;
                NotifyOfPropertyChange(nameof(SelectedEventCompetitor));
            }
        }

        public SessionListInfo SelectedSession
        {
            get => _selectedSession;
            set
            {
                Set(ref _selectedSession, value);
                NotifyOfPropertyChange(nameof(CanCopyFrom));
            }
        }

        public bool CanAddSelected => _eventCompetitorsList.SelectedItems.Count > 0;

        /// <summary>
        /// The placeholder row built in LoadSessions sets only Name, so its Id stays at the default
        /// and copying stays disabled until a real session is picked.
        /// </summary>
        public bool CanCopyFrom => SelectedSession != null && SelectedSession.Id > 0;

        /// <summary>
        /// Groups the loaded rows by ClassCode and counts the groups, so codes A, A, B give two
        /// groups and true. Because it is computed on each read, LoadEventCompetitors raises the
        /// change by hand.
        /// </summary>
        public bool IsMultiClass => _eventCompetitors.ToLookup(x => x.ClassCode).Count() > 1;

        public bool IsTeamEvent
        {
            get => _isTeamEvent;
            set => Set(ref _isTeamEvent, value);
        }

        public bool ShowAllCompetitors
        {
            get => _showAllCompetitors;
            set
            {
                Set(ref _showAllCompetitors, value);
                // Toggling reloads both lists without awaiting them, and NotAwaited is given the
                // logger.
                LoadEventCompetitors().NotAwaited(_logger);
                LoadSessions().NotAwaited(_logger);
            }
        }

        public async Task Show(int eventId, int sessionId)
        {
            // The ids are stored before IsOpen is set because both loads and the subscription
            // filter read these fields.
            _eventId = eventId;
            _sessionId = sessionId;
            IsOpen = true;
            // Both loads start before either is awaited, so the two service calls run at the same
            // time.
            var loadEventCompetitors = LoadEventCompetitors();
            var loadSessions = LoadSessions();
            await loadEventCompetitors;
            await loadSessions;
        }

        protected override void IsOpenChanged(bool isOpen)
        {
            base.IsOpenChanged(isOpen);
            // Any earlier subscription is disposed on every change, so closing leaves none live
            // and reopening does not add a second one.
            _competitorAdded.SafeDispose();
            if (isOpen)
            {
                // ObserveOn moves the handler to the dispatcher, because it edits collections the
                // view is bound to.
                _competitorAdded = _timingServiceClient.CompetitorAdded
                    .Where(x => x.SessionId == _sessionId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => OnCompetitorAdded(x.EventCompetitorId).NotAwaited(_logger));
            }
        }

        private async Task OnCompetitorAdded(int eventCompetitorId)
        {
            // A known row only has its flag set. An id missing from the list, for example one left
            // out by the ShowAllCompetitors filter, causes a full reload.
            var eventCompetitor = _eventCompetitors.FirstOrDefault(x => x.EventCompetitorId == eventCompetitorId);
            if (eventCompetitor != null)
            {
                eventCompetitor.IsInSession = true;
            }
            else
            {
                await LoadEventCompetitors();
            }
        }

        private async Task LoadEventCompetitors()
        {
            var response = await _timingServiceClient.GetEventCompetitors(_eventId, 0, _sessionId, ShowAllCompetitors);
            // When the response fails, the current list and IsTeamEvent stay as they were.
            if (response.Success)
            {
                _logger.Info("Refreshing competitors");
                _eventCompetitors.Clear();
                var competitors = response.Competitors
                    .Where(c => c.IsRacing)
                    .Where(c => !c.IsKartCompetitor); // Don't show karters, since they are added 'automatically'
                // Different event types deliver different sorting
                // Rally is started with drivers, co-drivers and vehicles (hence the same number can be reused)
                // All others are started with competitors numbered, the associated crew is actually irrelevant (in theory)
                var orderedCompetitors = response.Competitors.Any(c => !string.IsNullOrWhiteSpace(c.Number))
                    ? competitors.OrderBy(x => x.Number, new NumberComparer())
                    : competitors.OrderBy(x => x.Name);
                _eventCompetitors.AddRange(orderedCompetitors.Select(c => new EventCompetitorViewModel
                {
                    EventCompetitorId = c.EventCompetitorId,
                    RaceClassId = c.RaceClassId,
                    Number = c.Number,
                    Name = c.Name,
                    ClassCode = c.ClassCode,
                    SubClass = c.SubClass,
                    Info = c.Info,
                    IsInSession = c.IsInRace,
                    TeamName = c.TeamName,
                }));
                NotifyOfPropertyChange(nameof(IsMultiClass));
                // IsInSession comes from the DTO's IsInRace.
                IsTeamEvent = response.IsTeamEvent;
            }
        }

        private async Task LoadSessions()
        {
            _logger.Info("Refreshing sessions");
            // The list and selection are cleared before the await so a stale session cannot be
            // copied from while the request is running.
            Sessions.Clear();
            SelectedSession = null;
            var response = await _timingServiceClient.GetEventSessionList(_eventId);
            if (response.Success)
            {
                Sessions.AddRange(new[] {new SessionListInfo {Name = "<select session>"}}.Concat(
                    response.Sessions.Where(s => s.Type == SessionListTypeInfo.Standard && s.Id != _sessionId)));
            }

            // After a failed request Sessions is empty, so the selection becomes null.
            SelectedSession = Sessions.FirstOrDefault();
        }

        /// <summary>
        /// Sends every loaded competitor, including those already in the session.
        /// </summary>
        public async Task AddAll() => await AddCompetitors(_eventCompetitors.Select(x => x.EventCompetitorId).ToArray());

        public async Task AddOdd()
        {
            // A number that does not parse, such as "12A", is never counted as odd, so "7" goes
            // here and "12A" does not.
            var eventCompetitorIds = _eventCompetitors
                .Where(ec => int.TryParse(ec.Number, out var number) && number % 2 == 1)
                .Select(x => x.EventCompetitorId)
                .ToArray();
            await AddCompetitors(eventCompetitorIds);
        }

        public async Task AddEven()
        {
            // Numbers that do not parse land in this set together with even numbers, so "8" and
            // "12A" are both added here.
            var eventCompetitorIds = _eventCompetitors
                .Where(ec => !int.TryParse(ec.Number, out var number) || number % 2 == 0)
                .Select(x => x.EventCompetitorId)
                .ToArray();
            await AddCompetitors(eventCompetitorIds);
        }

        public async Task AddSelected()
        {
            // Competitors already in the session are skipped. When all the selected rows are in
            // the session, the call still goes out with an empty array.
            var eventCompetitorIds = _eventCompetitorsList.SelectedItems
                .Where(ec => !ec.IsInSession)
                .Select(x => x.EventCompetitorId)
                .ToArray();
            // The selection is cleared only on success, so after a failed add the same rows stay
            // selected for a retry.
            if (await AddCompetitors(eventCompetitorIds))
            {
                _eventCompetitorsList.SelectedItems.Clear();
            }
        }

        public async Task CopyFrom()
        {
            try
            {
                // SelectedSession is read without a null check, and the CanCopyFrom guard is what
                // ensures a real session is selected. The response is not used.
                var response = await _timingServiceClient.CopyCompetitorsFromSession(_eventId, SelectedSession.Id, _sessionId);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Gives false when the call throws or the response reports failure. It never sets
        /// IsInSession itself, because that flag changes only in a reload or in OnCompetitorAdded.
        /// </summary>
        private async Task<bool> AddCompetitors(int[] eventCompetitorIds)
        {
            try
            {
                var response = await _timingServiceClient.AddCompetitorsToSession(_eventId, _sessionId, eventCompetitorIds);
                return response.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task AddCompetitorToSession(EventCompetitorViewModel ec)
        {
            // Adds one competitor by its class, name and id through a different service call than
            // the batch adds. The response is not read.
            var response = await _timingServiceClient.AddCompetitor(_eventId, ec.RaceClassId, ec.Name, ec.EventCompetitorId, _sessionId);
        }
    }
}
