/*
 * Describes a display screen: network identity, screen id, friendly name, optional size, border
 * flag, last-seen time and assigned playlist.
 */
using System;

namespace ObriNoService.Contracts.Dto.Tv
{
    public class TvConfigurationInfo
    {
        public int Id { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string Hostname { get; set; }
        public string ScreenId { get; set; }
        /// <summary>
        /// Appends the screen id in brackets unless it is "default" in any letter case. Host "tv1"
        /// with screen "left" gives "tv1 [left]". ScreenId must be non-null, because Equals is
        /// called on it.
        /// </summary>
        public string FormattedHostname
        {
            get
            {
                if (!ScreenId.Equals("default", StringComparison.OrdinalIgnoreCase))
                {
                    return $"{Hostname} [{ScreenId}]";
                }

                return Hostname;
            }
        }

        public string FriendlyName { get; set; }
        public int? ScreenWidth { get; set; }
        public int? ScreenHeight { get; set; }
        public bool ShowBorder { get; set; }
        public DateTime LastSeen { get; set; }
        public TvPlaylistInfo Playlist { get; set; }
    }
}
