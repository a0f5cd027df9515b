/*
 * Holds a playlist's id, name, items and archived flag as properties. Name, Items and Archived go
 * through NotifyObject's Set, while PlayListId is a plain auto-property.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto.Tv;

namespace ObriNo.UI.Modules.Tv.Playlists
{
    public class PlayListViewModel:NotifyObject
    {
        private string _name;
        private TvPlaylistItemInfo[] _items;
        private bool _archived;

        public int PlayListId { get; set; }

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public TvPlaylistItemInfo[] Items
        {
            get => _items;
            set => Set(ref _items, value);
        }

        public bool Archived
        {
            get => _archived;
            set => Set(ref _archived, value);
        }
    }
}
