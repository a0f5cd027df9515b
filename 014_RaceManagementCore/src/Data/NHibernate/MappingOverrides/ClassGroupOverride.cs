using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class ClassGroupOverride : IAutoMappingOverride<ClassGroup>
    {
        public void Override(AutoMapping<ClassGroup> mapping)
        {
            // The Sequence column keeps the order of the list. Cascade.AllDeleteOrphan here also
            // reaches the class rows, not only the link rows.
            mapping.HasManyToMany(x => x.Classes)
                   .AsList(x => x.Column("Sequence"))
                   .LazyLoad()
                   .Cascade.AllDeleteOrphan();
        }
    }
}
