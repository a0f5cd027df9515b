/*
 * Sets the column lengths used for two ImportDefaults strings in the generated schema: 50
 * characters for TemplateCode and 10000 for Defaults.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class ImportDefaultsOverride : IAutoMappingOverride<ImportDefaults>
    {
        public void Override(AutoMapping<ImportDefaults> mapping)
        {
            mapping.Map(x => x.TemplateCode).Length(50);
            mapping.Map(x => x.Defaults).Length(10000);
        }
    }
}
