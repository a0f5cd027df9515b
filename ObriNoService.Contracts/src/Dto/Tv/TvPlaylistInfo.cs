/*
 * A named playlist of items with an archived flag and a last-change timestamp stored as a long.
 */
namespace ObriNoService.Contracts.Dto.Tv
{
    public class TvPlaylistInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public TvPlaylistItemInfo[] Items { get; set; }
        public bool Archived { get; set; }
        public long LastChangeTimestamp { get; set; }
    }
}
