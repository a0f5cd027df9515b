using System.Collections.Generic;

namespace RaceManagement.Core.Model.Tv;

/// <summary>
/// A named playlist of items with an archived flag and a timestamp of its last change.
/// </summary>
public class TvPlaylist : IEntity
{
    public virtual int Id { get; set; }
    public virtual string Name { get; set; }
    public virtual IList<TvPlaylistItem> Items { get; set; }
    public virtual bool Archived { get; set; }
    public virtual long LastChangeTimestamp { get; set; }
}
