/*
 * Shows the track list on the settings screen and opens a details screen for the chosen track. On
 * initialization it loads all tracks from the timing service, sorted by name. It then subscribes
 * to track-updated and track-added notifications, observed on the dispatcher scheduler, to keep
 * that list current. Selecting a track resolves a TrackDetailsViewModel for its id and activates
 * it in this one-active conductor. The two subscriptions are disposed only when the screen closes,
 * not on plain deactivation.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using Action = System.Action;

namespace ObriNo.UI.Modules.Settings.Tracks
{
    public class TrackSettingsViewModel : Conductor<TrackDetailsViewModel>.Collection.OneActive, ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private TrackViewModel _selectedTrack;
        private readonly IResolutionContext _resolutionContext;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private IDisposable _trackChangedSubscription;
        private IDisposable _trackAddedSubscription;

        public TrackSettingsViewModel(ITimingServiceClient timingServiceClient, IServiceLocator serviceLocator, IDispatcherScheduler dispatcherScheduler)
        {
            _timingServiceClient = timingServiceClient;
            _resolutionContext = serviceLocator.RootResolutionContext;
            _dispatcherScheduler = dispatcherScheduler;
            DisplayName = "Tracks";

            Tracks = new BindableCollection<TrackViewModel>();
        }

        public int Order => 20;
        public bool Show => true;
        public IObservableCollection<TrackViewModel> Tracks { get; }

        public TrackViewModel SelectedTrack
        {
            get { return _selectedTrack; }
            set
            {
                // Clears the flag on the previous track before swapping, so at most one row is
                // marked as selected.
                if (_selectedTrack != null) _selectedTrack.ItemSelected = false;
                _selectedTrack = value;
                // Setting null only removes the highlight; whatever details item is active stays
                // active.
                if (value != null)
                {
                    // The anonymous object passes the id as a named parameter to resolution; for a
                    // track made by AddTrack the id is still 0.
                    var trackDetailsView = _resolutionContext.Resolve<TrackDetailsViewModel>(new { trackId = value.TrackId });
                    ActivateItemAsync(trackDetailsView);
                    _selectedTrack.ItemSelected = true;
                }
            }
        }

        protected override async Task OnInitializeAsync(CancellationToken cancellationToken)
        {
            await base.OnInitializeAsync(cancellationToken);

            // The subscriptions below are created only after this load has finished.
            await LoadTracks();

            // Handlers run on the dispatcher scheduler, so the bound collection is changed there.
            // An update for an id not in the list is ignored, and a renamed track keeps its
            // position.
            _trackChangedSubscription = _timingServiceClient.TrackUpdated.ObserveOn(_dispatcherScheduler).Subscribe(x =>
            {
                var match = Tracks.FirstOrDefault(t => t.TrackId == x.TrackId);
                if (match != null)
                {
                    match.Code = x.NewTrackInfo.Code;
                    match.TrackName = x.NewTrackInfo.Name;
                    match.Length = x.NewTrackInfo.Length;
                    match.GridType = x.NewTrackInfo.GridType;
                }
            });

            _trackAddedSubscription = _timingServiceClient.TrackAdded.ObserveOn(_dispatcherScheduler).Subscribe(x =>
            {
                var match = new TrackViewModel
                {
                    TrackId = x.NewTrackInfo.TrackId,
                    Code = x.NewTrackInfo.Code,
                    TrackName = x.NewTrackInfo.Name,
                    Length = x.NewTrackInfo.Length,
                    GridType = x.NewTrackInfo.GridType
                };

                // Inserts before the first item whose name compares greater than or equal,
                // ignoring case. Example: for [Alpha, Delta] and a new "charlie", Alpha compares
                // lower and Delta higher, so it goes in at index 1. A name equal to an existing
                // one goes in front of it.
                for (int i = 0; i < Tracks.Count; i++)
                {
                    int compare = string.Compare(Tracks[i].TrackName, x.NewTrackInfo.Name,
                        StringComparison.OrdinalIgnoreCase);
                    if (compare >= 0)
                    {
                        Tracks.Insert(i, match);
                        return;
                    }
                }

                // Reached when no existing name is greater or equal, including when the list is
                // empty.
                Tracks.Add(match);
            });
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            // Deactivation without closing keeps both subscriptions live, so the list stays
            // current while the screen is hidden.
            if (close)
            {
                _trackChangedSubscription?.Dispose();
                _trackAddedSubscription?.Dispose();
            }

            await base.OnDeactivateAsync(close, cancellationToken);
        }

        private async Task LoadTracks()
        {
            var response = await _timingServiceClient.GetTracks();
            // On a failed response the current list is left untouched.
            if (response.Success)
            {
                Tracks.Clear();
                // Initial order uses OrderBy's default comparer, which can differ from the ordinal
                // case-insensitive order used for insertions.
                Tracks.AddRange(response.Tracks.OrderBy(x => x.Name).Select(t => new TrackViewModel
                {
                    TrackId = t.TrackId,
                    Code = t.Code,
                    TrackName = t.Name,
                    Length = t.Length,
                    GridType = t.GridType
                }));
            }
        }


        public void AddTrack()
        {
            // The blank track is never added to Tracks; it only opens an empty details screen
            // through the setter.
            SelectedTrack = new TrackViewModel();
        }
        
        /// <summary>
        /// Editable fields are stored through Set. TrackId is a plain auto-property that is
        /// assigned once at creation.
        /// </summary>
        public class TrackViewModel : NotifyObject
        {
            private bool _itemSelected;
            private string _trackName;
            private int _length;
            private string _gridType;
            private string _code;

            public int TrackId { get; set; }

            public string Code
            {
                get => _code;
                set => Set(ref _code, value);
            }

            public string TrackName
            {
                get => _trackName;
                set => Set(ref _trackName, value);
            }

            public int Length
            {
                get => _length;
                set => Set(ref _length, value);
            }

            public string GridType
            {
                get => _gridType;
                set => Set(ref _gridType, value);
            }

            /// <summary>
            /// Only the SelectedTrack setter changes this flag in the code here.
            /// </summary>
            public bool ItemSelected
            {
                get => _itemSelected;
                set => Set(ref _itemSelected, value);
            }
        }
    }
}
