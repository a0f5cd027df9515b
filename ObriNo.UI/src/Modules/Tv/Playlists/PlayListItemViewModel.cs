/*
 * Edits one playlist entry. It copies the entry's name, duration and activation rules into
 * bindable properties and offers every item type except Video as a choice. Each time the chosen
 * type changes, it builds a settings view model for that type and initialises it from the entry's
 * stored address and args. AddOrUpdate gathers the edited values and passes them to the save
 * callback given by the owner, and RemoveItem passes the entry to the remove callback.
 * RemoveActivationType refuses to remove the last remaining activation row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto.Tv;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    public class PlayListItemViewModel : NotifyObject
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private TvPlaylistItemViewModel _item;
        /// <summary>
        /// The save callback receives the original entry, then name, type, duration, address, args
        /// and activation infos, in the order AddOrUpdate passes them.
        /// </summary>
        private readonly Action<TvPlaylistItemViewModel, string,TvPlaylistItemType, int, string, string, IEnumerable<TvPlayListItemActivationInfo>> _saveOrUpdate;
        private readonly Action<TvPlaylistItemViewModel> _removeItem;
        private BindableCollection<EnumItemViewModel<TvPlaylistItemType>> _itemTypes;
        private BindableCollection<TvPlayListItemActivationViewModel> _activationTypes;

        private EnumItemViewModel<TvPlaylistItemType> _selectedItemType;
        private IItemTypeSettingsViewModel _settings;
        private string _itemName;
        private int _duration;

        public PlayListItemViewModel(
            ITimingServiceClient timingServiceClient, 
            TvPlaylistItemViewModel item,
            Action<TvPlaylistItemViewModel, string,TvPlaylistItemType, int, string, string, IEnumerable<TvPlayListItemActivationInfo>>  saveOrUpdate,
            Action<TvPlaylistItemViewModel> removeItem)
        {
            _timingServiceClient = timingServiceClient;
            _item = item;
            _saveOrUpdate = saveOrUpdate;
            _removeItem = removeItem;
            // Each existing activation gets RemoveActivationType as its remove callback, so every
            // row's remove command goes through the last-row guard.
            _activationTypes = new BindableCollection<TvPlayListItemActivationViewModel>(item.ActivationTypes.Select(t =>
            {
                return new TvPlayListItemActivationViewModel(t, RemoveActivationType);
            }));
            // Video is filtered out, so a Video entry can be kept but not chosen: an entry whose
            // ItemType is Video finds no match in this list.
            _itemTypes = new BindableCollection<EnumItemViewModel<TvPlaylistItemType>>(Enum.GetValues(typeof(TvPlaylistItemType))
                .Cast<TvPlaylistItemType>()
                .Where(x => TvPlaylistItemType.Video != x)
                .Select(x => new EnumItemViewModel<TvPlaylistItemType>(x)));

            // Edits live in these properties only; _item is not changed here, and the values reach
            // the owner only through the save callback.
            ItemName = _item.Name;
            Duration = _item.Duration;

            // When no type matches, SelectedItemType is null and no settings view model is
            // created for Video items.
            SelectedItemType = ItemTypes.FirstOrDefault(i => i.Item == item.ItemType);
        }

        public string ItemName
        {
            get => _itemName;
            set => Set(ref _itemName, value);
        }

        public int Duration
        {
            get => _duration;
            set => Set(ref _duration, value);
        }

        public IObservableCollection<EnumItemViewModel<TvPlaylistItemType>> ItemTypes => _itemTypes;

        public EnumItemViewModel<TvPlaylistItemType> SelectedItemType
        {
            get => _selectedItemType;
            set
            {
                Set(ref _selectedItemType, value);
                // Every selection change builds a fresh settings view model, so edits made under
                // the previous type are discarded. Initialize is always fed the entry's stored
                // address and args, not the previous settings' values.
                Settings = value != null ? GetSettingsView(value.Item) : null;
                Settings?.Initialize(_item.Address, _item.Args);
            }
        }

        public IObservableCollection<TvPlayListItemActivationViewModel> ActivationTypes => _activationTypes;

        /// <summary>
        /// Screen and Image receive the service client, while Url and Video take none. A type with
        /// no case gives null, which leaves Settings empty.
        /// </summary>
        private IItemTypeSettingsViewModel GetSettingsView(TvPlaylistItemType item)
        {
            switch (item)
            {
                case TvPlaylistItemType.Screen: return new TvScreenSettingsViewModel(_timingServiceClient);
                case TvPlaylistItemType.Image: return new TvImageSettingsViewModel(_timingServiceClient);
                case TvPlaylistItemType.Url: return new TvUrlSettingsViewModel();
                case TvPlaylistItemType.Video: return new TvVideoSettingsViewModel();
                default: return null;
            }
        }

        public IItemTypeSettingsViewModel Settings
        {
            get => _settings;
            set => Set(ref _settings, value);
        }

        public string ButtonText => _item.AddItemPlaceholder ? string.Format("Add item") : string.Format("Update item");

        public void AddActivationType()
        {
            // New rows get the same remove callback, so they share the last-row guard.
            ActivationTypes.Add(new TvPlayListItemActivationViewModel(RemoveActivationType));
        }

        public void RemoveActivationType(TvPlayListItemActivationViewModel vm)
        {
            // With one row left the call does nothing. For example, with rows [A, B], removing A
            // leaves [B], and a later request to remove B is ignored.
            if (ActivationTypes.Count > 1)
                ActivationTypes.Remove(vm);
        }

        public void AddOrUpdate()
        {
            // An item with no listed type, e.g. Video, keeps its stored type, address and args.
            var address = Settings != null ? Settings.Address : _item.Address;
            var args = Settings != null ? Settings.Args : _item.Args;
            // The activation infos are a deferred Select over the live collection, so the callee
            // sees the rows as they are when it enumerates them.
            _saveOrUpdate(_item, ItemName,SelectedItemType?.Item ?? _item.ItemType, Duration, address, args, _activationTypes.Select(t => t.ToTvPlayListItemActivationInfo()));
        }

        /// <summary>
        /// This uses the same flag as ButtonText, inverted, so a placeholder entry shows "Add item"
        /// and no remove button.
        /// </summary>
        public bool ShowRemoveItem => !_item.AddItemPlaceholder;

        public void RemoveItem()
        {
            // Removal is left entirely to the owner's callback; this view model keeps its own
            // state.
            _removeItem(_item);
        }
    }
}
