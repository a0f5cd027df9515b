/*
 * Maps a penalty scheme's owned templates, accessed through the backing field.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model.Penalties;
using ObriNo.Core.Data;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class PenaltySchemeOverride : IAutoMappingOverride<PenaltyScheme>
    {
        public void Override(AutoMapping<PenaltyScheme> mapping)
        {
            // NHibernate reads and writes the underscore-prefixed camel-case field, for example
            // _templates, instead of the property. Removing a template deletes its row.
            mapping.HasMany(x => x.Templates).AsBag().Cascade.AllDeleteOrphan().Access.CamelCaseField(Prefix.Underscore);
        }
    }
}
