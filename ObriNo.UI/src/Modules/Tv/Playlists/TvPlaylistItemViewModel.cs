/*
 * Wraps a playlist item DTO as a bindable view model. The constructor copies the DTO's fields into
 * notifying properties and keeps the DTO itself in Item. Activation types live in an observable
 * collection that UpdateActivationTypes refills in place, raising a change for the combined
 * display name. Changing Duration likewise raises a change for its formatted text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Tv;

using Caliburn.Micro;

namespace ObriNo.UI.Modules.Tv.Playlists {
    public class TvPlaylistItemViewModel: NotifyObject {
        private int _id;
        private string _name;
        private TvPlaylistItemType _itemType;
        private bool _selected;
        private int _duration;
        private string _address;
        private string _args;
        private BindableCollection<TvPlayListItemActivationInfo> _activationTypes;
        private bool _addItemPlaceholder;

        /// <summary>
        /// Activation types are copied into a new collection. Property setters only write backing
        /// fields, so later edits here are not written to the DTO held in Item.
        /// </summary>
        public TvPlaylistItemViewModel(TvPlaylistItemInfo item) {
            _activationTypes = new BindableCollection<TvPlayListItemActivationInfo>(item.ActivationTypes);
            Item = item;
            Id = item.Id;
            Name = item.Name;
            ItemType = item.ItemType;
            Duration = item.Duration;
            Address = item.Address;
            Args = item.Args;
        }

      

        public int Id {
            get { return _id; }
            set { Set(ref _id, value); }
        }
        public string Name {
            get { return _name; }
            set { Set(ref _name, value); }
        }
        public TvPlaylistItemType ItemType {
            get { return _itemType; }
            set { Set(ref _itemType, value); }
        }
        public int Duration {
            get { return _duration; }
            set {
                Set(ref _duration, value);
                // FormattedDuration is computed, so it needs its own change notification whenever
                // Duration changes.
                NotifyOfPropertyChange(nameof(FormattedDuration));
            }
        }
        /// <summary>
        /// Zero or negative durations show as an empty string; for example, 30 gives "30S".
        /// </summary>
        public string FormattedDuration => Duration <= 0 ? "" : $"{Duration}S";
        public string Address {
            get { return _address; }
            set { Set(ref _address, value); }
        }

        public string Args {
            get { return _args; }
            set { Set(ref _args, value); }
        }

        public IObservableCollection<TvPlayListItemActivationInfo> ActivationTypes {
            get { return _activationTypes; }
        }

        /// <summary>
        /// Clears and refills the same collection instance instead of replacing it, so anything
        /// bound to ActivationTypes keeps the same object. ActivationTypeName is computed, so it
        /// must be notified explicitly.
        /// </summary>
        public void UpdateActivationTypes(IEnumerable<TvPlayListItemActivationInfo> activationTypes) {
            _activationTypes.Clear();
            _activationTypes.AddRange(activationTypes);
            NotifyOfPropertyChange(nameof(ActivationTypeName));
        }
        public string ActivationTypeName {
            get {
                // ORs every entry's flag together, starting from None; an empty collection yields
                // None, and the name becomes an empty string.
                var combinedType = ActivationTypes.Aggregate(TvPlaylistItemActivationType.None,
                    (acc, t) => {
                        return acc = acc | t.Type;
                    });
                // When the combined flags equal All, only the description of All is shown instead
                // of each flag.
                if (combinedType == TvPlaylistItemActivationType.All) return TvPlaylistItemActivationType.All.Description();
                // Otherwise joins, with commas, the description of each enum value other than None
                // whose bits are all present in the combination, in the order Enum.GetValues
                // returns them.
                return String.Join(",", Enum.GetValues(typeof(TvPlaylistItemActivationType)).Cast<TvPlaylistItemActivationType>().Where(e => e != TvPlaylistItemActivationType.None && (e & combinedType) == e)
                    .Select(e => e.Description()));
            }
        }
        public bool Selected {
            get { return _selected; }
            set { Set(ref _selected, value); }
        }
        public bool AddItemPlaceholder {
            get { return _addItemPlaceholder; }
            set { Set(ref _addItemPlaceholder, value); }
        }

        public TvPlaylistItemInfo Item { get; }
    }
}
