using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Tv;

/// <summary>
/// Describes when a playlist item is activated: an activation type plus a time offset and a lap
/// offset.
/// </summary>
public class TvPlayListItemActivation : IEntity
{
    public virtual int Id { get; set; }
    public virtual TvPlaylistItemActivationType Type { get; set; }
    public virtual int TimeOffset { get; set; }
    public virtual int LapOffset { get; set; }
}
