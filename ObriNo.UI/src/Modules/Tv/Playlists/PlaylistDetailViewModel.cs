/*
 * Holds the editable copy of one TV playlist: its name, archived flag and a bindable list of item
 * view models that always ends with an "add item" placeholder. InitializeForPlaylist loads that
 * state from a PlayListViewModel. EditPlayListItem picks the item to edit, turning the placeholder
 * into a real blank item when needed. It opens a PlayListItemViewModel that calls back into
 * SaveOrUpdateItem and RemoveItem. Save drops the placeholder, turns the rest into
 * TvPlaylistItemInfo objects and either creates or updates the playlist through the timing
 * service, reporting any problem in Message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Tv;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    public class PlaylistDetailViewModel : NotifyObject
    {
        #region Fields

        private readonly BindableCollection<TvPlaylistItemViewModel> _items;

        private readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// The playlist passed to InitializeForPlaylist; Save writes a newly assigned id back into
        /// this same object.
        /// </summary>
        private PlayListViewModel _playList;

        private string _playlistName;

        private bool _archived;

        private PlayListItemViewModel _itemDetails;

        private string _message;

        #endregion

        #region Constructor

        public PlaylistDetailViewModel(ITimingServiceClient timingServiceClient)
        {
            _items = new BindableCollection<TvPlaylistItemViewModel>();
            _timingServiceClient = timingServiceClient;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Computed from _playList, so it reads 0 both before initialisation and for a playlist the
        /// service has not stored yet; ShowPlaylistId is then false.
        /// </summary>
        public Int32 PlaylistId => _playList?.PlayListId ?? 0;

        public Boolean ShowPlaylistId => PlaylistId > 0;

        public String PlaylistName
        {
            get
            {
                return _playlistName;
            }
            set
            {
                Set(ref _playlistName, value);
            }
        }

        public Boolean Archived
        {
            get
            {
                return _archived;
            }
            set
            {
                Set(ref _archived, value);
            }
        }

        public IObservableCollection<TvPlaylistItemViewModel> Items => _items;

        public String Message
        {
            get
            {
                return _message;
            }
            set
            {
                Set(ref _message, value);
            }
        }

        public PlayListItemViewModel ItemDetails
        {
            get { return _itemDetails; }
            set { Set(ref _itemDetails, value); }
        }

        #endregion

        #region Methods

        public void InitializeForPlaylist(PlayListViewModel playList)
        {
            _playList = playList;

            PlaylistName = playList.Name;
            Archived = playList.Archived;

            _items.Clear();
            // Each stored item is wrapped and one placeholder is appended, so a playlist with 3
            // items shows 4 entries, the last being the "add item" row.
            _items.AddRange(playList.Items.Select(i => new TvPlaylistItemViewModel(i)).Concat(new[] { CreateTvPlaylistItemViewModel(true) }));

            ItemDetails = null;

            // PlaylistId and ShowPlaylistId have no setters that would notify, so the change of
            // _playList has to be announced by hand.
            NotifyOfPropertyChange("PlaylistId");
            NotifyOfPropertyChange("ShowPlaylistId");
        }

        private static TvPlaylistItemViewModel CreateTvPlaylistItemViewModel(Boolean isPlaceholder)
        {
            // A blank item has an empty name, a Duration of -1 and one OnEveryLap activation with
            // zero time and lap offsets.
            var blankItem = new TvPlaylistItemInfo
            {
                Name = "",
                Duration = -1,
                ActivationTypes = new[] { new TvPlayListItemActivationInfo { Type = TvPlaylistItemActivationType.OnEveryLap, TimeOffset = 0, LapOffset = 0 } },
                ItemType = TvPlaylistItemType.Video
            };

            return new TvPlaylistItemViewModel(blankItem) { AddItemPlaceholder = isPlaceholder };
        }

        public void EditPlayListItem(TvPlaylistItemViewModel item)
        {
            if (item.AddItemPlaceholder)
            {
                item = CreateTvPlaylistItemViewModel(false);

                // New items go just before the placeholder: with 4 entries the index is 3.
                // Math.Max keeps the index at 0 if the list is empty.
                _items.Insert(Math.Max(0, _items.Count - 1), item);
            }

            foreach(var _item in _items)
            {
                // Selection is by reference, so at most the edited item is marked selected and
                // every other one is cleared.
                _item.Selected = _item == item;
            }

            // The detail view model gets SaveOrUpdateItem and RemoveItem as callbacks, so its save
            // and remove actions change this list.
            ItemDetails = new PlayListItemViewModel(_timingServiceClient, item, SaveOrUpdateItem, RemoveItem);
        }

        public void SaveOrUpdateItem(TvPlaylistItemViewModel item, string name, TvPlaylistItemType itemType, int duration, string address, string args, IEnumerable<TvPlayListItemActivationInfo> activationTypes)
        {
            var add = item.AddItemPlaceholder;

            // Saving from the placeholder builds a new item; any other item is updated in place.
            TvPlaylistItemViewModel _item = add
                ? new TvPlaylistItemViewModel(new TvPlaylistItemInfo())
                : item;

            _item.Name = name;
            _item.ItemType = itemType;
            _item.Duration = duration;
            _item.Address = address;
            _item.Args = args;
            _item.UpdateActivationTypes(activationTypes);

            if(add)
            {
                // The new item lands before the placeholder, and editing it at once rebinds
                // ItemDetails to the real item instead of the placeholder.
                _items.Insert(_items.Count - 1, _item);

                // Edit the new item
                EditPlayListItem(_item);
            }
        }

        public void RemoveItem(TvPlaylistItemViewModel item)
        {
            _items.Remove(item);
        }

        public async Task Save()
        {
            Message = null;

            try
            {
                // Placeholders are excluded, so only real items are sent to the service.
                var tvPlaylistItems = Items.Where(i => !i.AddItemPlaceholder).Select(i => new TvPlaylistItemInfo
                {
                    Id = i.Id,
                    Name = i.Name,
                    Duration = i.Duration,
                    ItemType = i.ItemType,
                    Address = i.Address,
                    Args = i.Args,
                    ActivationTypes = i.ActivationTypes.ToArray()
                }).ToArray();

                // Checked before any service call, so an empty playlist is never sent.
                if(tvPlaylistItems.Length == 0)
                {
                    Message = "Please add at least one item to this playlist before saving";
                    return;
                }

                var playList = _playList;

                // An id of 0 means the playlist has not been stored. On success the new id is
                // kept, so a later Save takes the update path.
                if(playList.PlayListId == 0)
                {
                    var result = await _timingServiceClient.Tv.AddPlaylist(PlaylistName, tvPlaylistItems);

                    if(result.Success)
                    {
                        playList.PlayListId = result.TvPlaylistId;
                    }
                    else
                    {
                        Message = "The playlist could not be saved";
                    }
                }
                else
                {
                    // Only the update call passes Archived; AddPlaylist receives just the name and
                    // items.
                    if(!(await _timingServiceClient.Tv.UpdatePlaylist(_playList.PlayListId, PlaylistName, tvPlaylistItems, Archived)).Success)
                    {
                        Message = "The playlist could not be saved";
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown; the caller sees only the text in Message.
                Message = "The playlist could not be saved: " + ex.Message;
            }
        }

        #endregion
    }
}
