/*
 * Lists playlists from the service and shows one shared detail view for the selected playlist.
 * Activation starts a background load and subscribes to added and updated notifications, and each
 * notification reloads the whole list. Deactivation disposes those subscriptions. A reload
 * rebuilds the rows and reselects the previous playlist by id, which reactivates and reinitialises
 * the detail view model. Adding a playlist selects a new unsaved row that is not in the list.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Contracts.Dto.Tv;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using ObriNo.UI.Extensions;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    /// <summary>
    /// The conductor's active item is either the single injected detail view model or nothing.
    /// </summary>
    public class PlaylistsTvViewModel : Conductor<PlaylistDetailViewModel>.Collection.OneActive, ITvViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly PlaylistDetailViewModel _detailViewModel;
        private readonly BindableCollection<PlayListListItemViewModel> _playLists;
        private PlayListListItemViewModel _selectedPlayList;
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public PlaylistsTvViewModel(ITimingServiceClient timingServiceClient, PlaylistDetailViewModel detailViewModel)
        {
            _timingServiceClient = timingServiceClient;
            _detailViewModel = detailViewModel;
            _playLists = new BindableCollection<PlayListListItemViewModel>();
            DisplayName = "Playlists";
        }

        public int Order => 20;

        public bool Show => true;

        public System.IObservable<bool> VisibilityChanged => new System.Reactive.Subjects.Subject<bool>();

        public IObservableCollection<PlayListListItemViewModel> PlayLists => _playLists;

        public PlayListListItemViewModel SelectedPlayList
        {
            get => _selectedPlayList;
            set
            {
                // A null selection activates nothing, which clears the detail. Otherwise the
                // detail is activated first and then pointed at the chosen playlist.
                Set(ref _selectedPlayList, value);
                if (value == null)
                {
                    ActivateItemAsync(null);
                }
                else
                {
                    ActivateItemAsync(_detailViewModel);
                    _detailViewModel.InitializeForPlaylist(value);
                }

                // Highlight flags are recomputed by id for every row. A playlist from AddPlayList
                // has id 0, so it highlights no row unless a listed playlist also has id 0.
                foreach (var playList in _playLists)
                    playList.ItemSelected = playList.PlayListId == value?.PlayListId;
            }
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);
            // The load is started without awaiting, so activation finishes at once. Because
            // subscriptions follow immediately, a notification can start a second load while the
            // first is still running.
            AsyncEx.InvokeAsync(LoadPlaylists);
            InitializeSubscriptions();
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            // Subscriptions are disposed and the list is emptied, so the next activation
            // subscribes afresh without duplicates.
            DisposeSubscriptions();
            await base.OnDeactivateAsync(close, cancellationToken);
        }

        public void AddPlayList()
        {
            SelectedPlayList = new PlayListListItemViewModel {Name = "", Archived = false, Items = new TvPlaylistItemInfo[0],};
        }

        private async Task LoadPlaylists()
        {
            try
            {
                var response = await _timingServiceClient.Tv.GetPlaylists();
                // A failed response leaves the current list unchanged.
                if (response.Success)
                {
                    ReLoadPlayLists(response.PlayLists);
                }
            }
            catch (Exception)
            {

            }
        }

        private void ReLoadPlayLists(IEnumerable<TvPlaylistInfo> playLists)
        {
            // The selection is captured before Clear because the rows are rebuilt as new objects.
            // For example, if the selected id was 7, id 7 is reselected when the new data still
            // holds it; otherwise the selection becomes null and the detail is cleared. An unsaved
            // new playlist is dropped the same way.
            var selectedPlaylist = SelectedPlayList;
            PlayLists.Clear();
            _playLists.AddRange(playLists.Select(pl => new PlayListListItemViewModel
            {
                PlayListId = pl.Id, Name = pl.Name, Items = pl.Items, Archived = pl.Archived, ItemSelected = false
            }));
            SelectedPlayList = _playLists.FirstOrDefault(pl => pl.PlayListId == selectedPlaylist?.PlayListId);
        }

        private void InitializeSubscriptions()
        {
            // Both notifications ignore their payload and reload the full list.
            _subscriptions.Add(_timingServiceClient.Tv.TvPlayListAdded.Subscribe(async _ => await LoadPlaylists()));
            _subscriptions.Add(_timingServiceClient.Tv.TvPlayListUpdated.Subscribe(async _ => await LoadPlaylists()));
        }

        private void DisposeSubscriptions()
        {
            _subscriptions.ForEach(d => d.Dispose());
            _subscriptions.Clear();
        }

        public class PlayListListItemViewModel : PlayListViewModel
        {
            /// <summary>
            /// This flag marks the row matching the current selection and is set only by
            /// SelectedPlayList.
            /// </summary>
            private bool _itemSelected;

            public bool ItemSelected
            {
                get => _itemSelected;
                set => Set(ref _itemSelected, value);
            }
        }
    }
}
