/*
 * Maps GridSettings' Groups as many-to-many with no cascade, so saving or deleting settings writes
 * only link rows, never the group rows.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class GridSettingsOverride : IAutoMappingOverride<GridSettings>
    {
        public void Override(AutoMapping<GridSettings> mapping)
        {
            mapping.HasManyToMany(x => x.Groups).Cascade.None();
        }
    }
}
