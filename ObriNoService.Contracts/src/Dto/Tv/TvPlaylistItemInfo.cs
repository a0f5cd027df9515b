/*
 * A playlist item's type, name, duration, address and arguments, together with its activation
 * entries, each holding a type and time and lap offsets.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Tv
{
    public class TvPlaylistItemInfo
    {
        /// <summary>
        /// ActivationTypes starts as an empty array, so an item with no activations can be
        /// enumerated without a null check.
        /// </summary>
        public TvPlaylistItemInfo()
        {
            ActivationTypes = new TvPlayListItemActivationInfo[0];
        }

        public int Id { get; set; }
        public TvPlaylistItemType ItemType { get; set; }
        public string Name { get; set; }
        public int Duration { get; set; }
        public string Address { get; set; }
        public string Args { get; set; }
        public TvPlayListItemActivationInfo[] ActivationTypes { get; set; }
    }

    public class TvPlayListItemActivationInfo
    {
        public int Id { get; set; }
        public TvPlaylistItemActivationType Type { get; set; }
        public int TimeOffset { get; set; }
        public int LapOffset { get; set; }
    }
}
