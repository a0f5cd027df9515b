/*
 * Converts TV playlist, playlist item, item activation and screen configuration entities into
 * their transfer objects. ToPlayListInfo maps each item through ToPlaylistItemInfo, which maps
 * each activation through ToTvPlayListItemActivationInfo, and ToTvConfigurationInfo nests the
 * screen's playlist the same way.
 */
using ObriNoService.Contracts.Dto.Tv;
using RaceManagement.Core.Model.Tv;
using System.Linq;

namespace ObriNoService.Extensions
{
    public static class TvPlayListExtensions
    {
        /// <summary>
        /// Items and their activations are copied into arrays at call time, so the result does not
        /// follow later changes to the entity's collections.
        /// </summary>
        public static TvPlaylistInfo ToPlayListInfo(this TvPlaylist playList)
        {
            return new TvPlaylistInfo
            {
                Id = playList.Id,
                Name = playList.Name,
                Items = playList.Items.Select(ToPlaylistItemInfo).ToArray(),
                Archived = playList.Archived,
                LastChangeTimestamp = playList.LastChangeTimestamp
            };
        }

        public static TvPlaylistItemInfo ToPlaylistItemInfo(this TvPlaylistItem i)
        {
            return new TvPlaylistItemInfo
            {
                Id = i.Id,
                ItemType = i.ItemType,
                Name = i.Name,
                Duration = i.Duration,
                Address = i.Address,
                Args = i.Args,
                ActivationTypes = i.ActivationTypes.Select(ToTvPlayListItemActivationInfo).ToArray()
            };
        }

        /// <summary>
        /// A screen with no playlist yields a null Playlist rather than an empty one.
        /// </summary>
        public static TvConfigurationInfo ToTvConfigurationInfo(this TvConfig config)
        {
            return new TvConfigurationInfo
            {
                Id = config.Id,
                Hostname = config.Hostname,
                IpAddress = config.IpAddress,
                MacAddress = config.MacAddress,
                ScreenId = config.ScreenId,
                FriendlyName = config.FriendlyName,
                ScreenHeight = config.ScreenHeight,
                ScreenWidth = config.ScreenWidth,
                ShowBorder = config.ShowBorder,
                LastSeen = config.LastSeen,
                Playlist = config.Playlist?.ToPlayListInfo()
            };
        }

        public static TvPlayListItemActivationInfo ToTvPlayListItemActivationInfo(this TvPlayListItemActivation activation)
        {
            return new TvPlayListItemActivationInfo
            {
                Id = activation.Id,
                Type = activation.Type,
                TimeOffset = activation.TimeOffset,
                LapOffset = activation.LapOffset
            };
        }
    }
}
