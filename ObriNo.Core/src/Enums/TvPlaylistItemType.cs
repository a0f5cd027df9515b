namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Content of an item of a TV playlist.
    /// </summary>
    public enum TvPlaylistItemType
    {
        Video = 0,
        /// <summary>
        /// A timing screen shown in a browser.
        /// </summary>
        Screen = 1,

        Image = 2,
        Url = 3
    }
}
