/*
 * Fetches one event's sessions from the timing service and shows them as a bindable list on a
 * screen titled "Sessions", with a bound selected session. The constructor only stores the event
 * id and client and creates the empty list. The load happens when the screen initializes: LoadData
 * fetches the sessions for the stored id and, on success, fills the list with view models built
 * from each session plus the lookup lists in the same result.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events
{
    public class EventSessionsViewModel : Screen
    {
        private readonly int _eventId;
        private readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// The selection doesn't persist; reloading replaces every session instance.
        /// </summary>
        private SessionDetailViewModel _selectedSession;

        /// <summary>
        /// The event id is fixed here, and every load requests sessions for it.
        /// </summary>
        public EventSessionsViewModel(int eventId, ITimingServiceClient timingServiceClient)
        {
            _eventId = eventId;
            _timingServiceClient = timingServiceClient;

            DisplayName = "Sessions";
            Sessions = new BindableCollection<SessionDetailViewModel>();
        }

        /// <summary>
        /// Base initialization runs first, and initialization completes only after the sessions
        /// call has returned and the list is filled.
        /// </summary>
        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            await LoadData();
        }

        private async Task LoadData()
        {
            // Cleared before the await, so the list stays empty if the call fails.
            Sessions.Clear();
            var sessionsResult = await _timingServiceClient.GetEventSessions(_eventId);

            // A failed result ends the load with no sessions shown.
            if (!sessionsResult.Success) return;

            // Sessions are ordered by number; each shares the result's point scheme, session type
            // and track lists, and a type or track id absent from them leaves that selection null.
            var sessions = sessionsResult
                .Sessions
                .OrderBy(s => s.SessionNumber)
                .Select(s => new SessionDetailViewModel
                {
                    SessionId = s.SessionId,
                    SessionName = s.SessionName,
                    SelectedSessionType = sessionsResult.SessionTypes.FirstOrDefault(x => x.SessionTypeId == s.SessionTypeId),
                    SessionTypeName = s.SessionType,
                    SessionTypeCode = s.SessionTypeCode,
                    Duration = s.Duration,
                    Number = s.SessionNumber,
                    PointSchemes = sessionsResult.PointSchemes,
                    SessionTypes = sessionsResult.SessionTypes,
                    Tracks = sessionsResult.Tracks,
                    SelectedTrack = sessionsResult.Tracks.FirstOrDefault(t => t.TrackId == s.TrackId)
                })
                .ToList();

            // The full sorted list is built by ToList first and then added in a single call, not
            // one item at a time.
            Sessions.AddRange(sessions);
        }

        public IObservableCollection<SessionDetailViewModel> Sessions { get; private set; }

        public SessionDetailViewModel SelectedSession
        {
            get => _selectedSession;
            set
            {
                // Assigning the value already held raises no change notification.
                if (Equals(value, _selectedSession)) return;
                _selectedSession = value;
                NotifyOfPropertyChange(nameof(SelectedSession));
            }
        }
    }
}
