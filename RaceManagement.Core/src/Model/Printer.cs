namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A printer set up for reports. Persisted entity: members are virtual so NHibernate can build
    /// lazy-loading proxies.
    /// </summary>
    public class Printer : IEntity
    {
        public virtual int Id { get; set; }
        public virtual string FriendlyName { get; set; }
        public virtual string PrinterName { get; set; }
        public virtual int NumberResultsToPrint { get; set; }
        public virtual int NumberOfGridsToPrint { get; set; }
        public virtual bool IsDefault { get; set; }
    }
}
