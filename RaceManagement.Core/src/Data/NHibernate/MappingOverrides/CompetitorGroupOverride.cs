/*
 * Maps SubClassOverrides as a single string column, which NHibernate reads and writes through the
 * underscore-prefixed camel-case backing field rather than the property.
 */
using FluentNHibernate;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class CompetitorGroupOverride : IAutoMappingOverride<CompetitorGroup>
    {
        public void Override(AutoMapping<CompetitorGroup> mapping)
        {
            mapping.Map(x => x.SubClassOverrides).Access.CamelCaseField(Prefix.Underscore).CustomType(typeof(string));
        }
    }
}
