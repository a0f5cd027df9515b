/*
 * Backs the "Details" tab of one event, showing its name, date, promoter, track, live-results
 * flag, type text and team flag as read from the timing service. On first activation, Caliburn
 * runs OnInitializeAsync before OnActivateAsync. That order fills the track and promoter lists
 * before RefreshData matches the event's ids against them. The refresh started in the constructor
 * can run before those lists exist, and then its selections come out null until the next
 * activation refreshes again.
 */
using System;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Client;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;

namespace ObriNo.UI.Modules.Events
{
    public class EventDetailViewModel : Screen
    {
        private readonly int _eventId;
        private readonly ITimingServiceClient _timingServiceClient;

        private DateTime _eventDate;
        private string _eventName;
        private PromoterViewModel _selectedPromoter;
        private TrackViewModel _selectedTrack;
        private bool _publishLiveResults;
        private string _eventCode;
        private bool _isTeamEvent;

        public EventDetailViewModel(int eventId, ITimingServiceClient timingServiceClient)
        {
            _eventId = eventId;
            _timingServiceClient = timingServiceClient;

            DisplayName = "Details";
            Tracks = new BindableCollection<TrackViewModel>();
            Promoters = new BindableCollection<PromoterViewModel>();

            // Not awaited, and it starts on a thread-pool thread, so the property setters it calls
            // run off the caller's thread.
            Task.Run(RefreshData);
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            await LoadTracks();
            await LoadPromoters();
        }

        /// <summary>
        /// Appends without clearing Tracks, so each call adds the whole list again; it is called
        /// only from OnInitializeAsync. A failed or empty result leaves the collection unchanged.
        /// </summary>
        private async Task LoadTracks()
        {
            var tracksResult = await _timingServiceClient.GetTracks(false);

            if (tracksResult.Success)
            {
                if (tracksResult.Tracks.Any())
                {
                    Tracks.AddRange(tracksResult.Tracks.Select(t => new TrackViewModel
                    {
                        TrackId = t.TrackId,
                        Name = t.Name
                    }));
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as LoadTracks, for promoters.
        /// </summary>
        private async Task LoadPromoters()
        {
            var promotersResult = await _timingServiceClient.GetPromoters();

            if (promotersResult.Success)
            {
                if (promotersResult.Promoters.Any())
                {
                    Promoters.AddRange(promotersResult.Promoters.Select(p => new PromoterViewModel
                    {
                        PromoterId = p.PromoterId,
                        Name = p.Name
                    }));
                }
            }
        }

        /// <summary>
        /// Refreshes on every activation, so returning to the tab reloads the event's values.
        /// </summary>
        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);

            await RefreshData();
        }

        /// <summary>
        /// Does nothing when the call fails or returns no event, which keeps the previous values.
        /// Selections are matched by id against the loaded lists, and an id absent from them yields
        /// null.
        /// </summary>
        private async Task RefreshData()
        {
            var result = await _timingServiceClient.FindEvent(_eventId);
            if (result.Success)
            {
                var evt = result.Event;
                if (evt != null)
                {
                    EventName = evt.Name;
                    EventDate = evt.EventDate;

                    SelectedPromoter = Promoters.FirstOrDefault(x => x.PromoterId == evt.PromoterId);
                    SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == evt.TrackId);
                    PublishLiveResults = evt.PublishLiveResults;
                    // Stores the text that the Description extension gives for the event type, not
                    // the enum value itself.
                    EventCode = evt.EventType.Description();
                    IsTeamEvent = evt.IsTeamEvent;
                }
            }
        }

        public DateTime EventDate
        {
            get => _eventDate;
            // This setter has no equality check, unlike the other setters, so every assignment,
            // each refresh included, raises a notification.
            set
            {
                _eventDate = value;
                NotifyOfPropertyChange(nameof(EventDate));
            }
        }

        public string EventName
        {
            get => _eventName;
            set
            {
                if (value == _eventName) return;
                _eventName = value;
                NotifyOfPropertyChange(nameof(EventName));
            }
        }

        public IObservableCollection<PromoterViewModel> Promoters { get; private set; }

        public PromoterViewModel SelectedPromoter
        {
            get => _selectedPromoter;
            set
            {
                // PromoterViewModel does not override Equals, so this is reference equality: a new
                // instance with the same PromoterId counts as a change.
                if (Equals(value, _selectedPromoter)) return;

                _selectedPromoter = value;
                NotifyOfPropertyChange(nameof(SelectedPromoter));
            }
        }

        public IObservableCollection<TrackViewModel> Tracks { get; private set; }

        public TrackViewModel SelectedTrack
        {
            get => _selectedTrack;
            set
            {
                // Uses reference equality here too, as in SelectedPromoter.
                if (Equals(value, _selectedTrack)) return;

                _selectedTrack = value;
                NotifyOfPropertyChange(nameof(SelectedTrack));
            }
        }

        public bool PublishLiveResults
        {
            get => _publishLiveResults;
            set
            {
                if (value.Equals(_publishLiveResults)) return;
                _publishLiveResults = value;
                NotifyOfPropertyChange(nameof(PublishLiveResults));
            }
        }

        public string EventCode
        {
            get => _eventCode;
            set
            {
                if (value == _eventCode) return;
                _eventCode = value;
                NotifyOfPropertyChange(nameof(EventCode));
            }
        }

        public bool IsTeamEvent
        {
            get => _isTeamEvent;
            set
            {
                if (value.Equals(_isTeamEvent)) return;
                _isTeamEvent = value;
                NotifyOfPropertyChange(nameof(IsTeamEvent));
            }
        }
    }

    /// <summary>
    /// Plain data holder that raises no change notification when TrackId or Name changes.
    /// </summary>
    public class TrackViewModel
    { 
        public int TrackId { get; set; }

        public string Name { get; set; }
    }

    public class PromoterViewModel
    {
        public int PromoterId { get; set; }
        public string Name { get; set; }
    }
}
