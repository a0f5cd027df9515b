using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Tv;

/// <summary>
/// One entry in a TV playlist: its type, name, duration, address and argument strings, and the
/// activation rules that apply to it.
/// </summary>
public class TvPlaylistItem : IEntity
{
    public virtual int Id { get; set; }
    public virtual TvPlaylistItemType ItemType { get; set; }
    public virtual string Name { get; set; }
    public virtual int Duration { get; set; }
    public virtual string Address { get; set; }
    public virtual string Args { get; set; }
    public virtual IList<TvPlayListItemActivation> ActivationTypes { get; set; }
}
