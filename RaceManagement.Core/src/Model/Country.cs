/*
 * Persistable country entity with a sequence, a name, two further codes and an IOC code.
 */
namespace RaceManagement.Core.Model;

public class Country : IEntity
{
    #region IEntity Members

    public virtual int Id { get; set; }

    #endregion

    public virtual int Sequence { get; set; }
    public virtual string Name { get; set; }
    public virtual string Privenex2 { get; set; }
    public virtual string Privenex3 { get; set; }
    public virtual string IocCountryCode { get; set; }
}
