/*
 * Settings for URL playlist items. Initialize copies the given address into an editable bindable
 * property and ignores the args, which are always reported as an empty string.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists {
    public class TvUrlSettingsViewModel : NotifyObject, IItemTypeSettingsViewModel {
        private string _address;

        public TvPlaylistItemType ItemType {
            get { return TvPlaylistItemType.Url; }
        }

        public string Address {
            get { return _address; }
            set { Set(ref _address, value); }
        }

        public string Args {
            get { return ""; }
        }

        public void Initialize(string address, string args) {
            Address = address;
        }
    }
}
