using System.Collections.Generic;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// How heat grids are drawn for a set of groups in an event. Persisted entity: members are
    /// virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class GridSettings : IEntity
    {
        public GridSettings()
        {
            Groups = new List<CompetitorGroup>();
        }

        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual HeatGroupType GroupType { get; set; }
        public virtual int HeatsPerDriver { get; set; }
        public virtual int MaxOnGrid { get; set; }
        public virtual bool KeepGroupsTogether { get; set; }
        public virtual IList<CompetitorGroup> Groups { get; set; }
    }
}
