using System;

namespace RaceManagement.Core.Model.Tv;

/// <summary>
/// Stored settings for one display screen: its network identity, friendly name, assigned playlist,
/// optional pixel size, border flag and last-seen time. It has no behaviour.
/// </summary>
public class TvConfig : IEntity
{
    public virtual int Id { get; set; }
    public virtual string IpAddress { get; set; }
    public virtual string Hostname { get; set; }
    public virtual string MacAddress { get; set; }
    public virtual string ScreenId { get; set; }
    public virtual string FriendlyName { get; set; }
    public virtual TvPlaylist Playlist { get; set; }
    public virtual int? ScreenWidth { get; set; }
    public virtual int? ScreenHeight { get; set; }
    public virtual bool ShowBorder { get; set; }
    public virtual DateTime LastSeen { get; set; }
}
