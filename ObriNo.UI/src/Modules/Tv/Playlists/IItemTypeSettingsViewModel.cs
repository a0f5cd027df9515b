/*
 * Settings editor for one TV playlist item type. Initialize takes an address and an args string,
 * and the Address and Args properties expose them.
 */
using ObriNo.Core.Enums;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    public interface IItemTypeSettingsViewModel
    {
        TvPlaylistItemType ItemType { get; }

        void Initialize(string address, string args);

        string Address { get; }

        string Args { get; }
    }
}
