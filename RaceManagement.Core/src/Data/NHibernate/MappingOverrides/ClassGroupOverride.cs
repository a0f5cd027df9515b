using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class ClassGroupOverride : IAutoMappingOverride<ClassGroup>
    {
        public void Override(AutoMapping<ClassGroup> mapping)
        {
            // The Sequence column keeps the order of the list. Cascade.SaveUpdate here saves
            // the class rows but never deletes them; only the link rows are removed.
            mapping.HasManyToMany(x => x.Classes)
                   .AsList(x => x.Column("Sequence"))
                   .LazyLoad()
                   .Cascade.SaveUpdate();
        }
    }
}
