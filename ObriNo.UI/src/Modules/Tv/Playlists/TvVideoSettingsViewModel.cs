/*
 * Settings for video playlist items, reporting the video item type with an editable bindable
 * Address and an Args value that is always an empty string.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Tv.Playlists {
    public class TvVideoSettingsViewModel  : NotifyObject, IItemTypeSettingsViewModel {
        private string _address;

        public TvPlaylistItemType ItemType {
            get { return TvPlaylistItemType.Video; }
        }

        public string Address {
            get { return _address; }
            set { Set(ref _address, value); }
        }

        public string Args {
            get { return ""; }
        }

        public void Initialize(string address, string args) {
        }
    }
}
