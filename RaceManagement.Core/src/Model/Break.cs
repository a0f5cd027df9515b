using System;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A scheduled pause in an event's programme. Persisted entity: members are virtual so
    /// NHibernate can build lazy-loading proxies.
    /// </summary>
    public class Break : IEntity
    {
        public virtual int Id { get; set; }
        public virtual Event Event { get; set; }
        public virtual string Name { get; set; }
        public virtual DateTime StartTime { get; set; }
        public virtual DateTime EndTime { get; set; }
    }
}
