using System;

namespace ObriNo.Core.Enums
{
    /// <summary>
    /// When an item of a TV playlist is shown. An item can combine several; All is every one of
    /// them.
    /// </summary>
    [Flags]
    public enum TvPlaylistItemActivationType
    {
        None = 0,
        OnEveryLap = 1,
        Rank = 2,
        /// <summary>
        /// After a time or lap offset.
        /// </summary>
        AfterDelay = 4,

        All = 7
    }
}
