/*
 * Entity linking an Official to an OfficialRole under an integer Id.
 */
namespace RaceManagement.Core.Model;

public class EventOfficial : IEntity
{
    #region IEntity Members

    public virtual int Id { get; set; }

    #endregion

    public virtual Official Official { get; set; }
    public virtual OfficialRole Role { get; set; }
}
