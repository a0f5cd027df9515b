/*
 * Makes KartMaintenanceSettings use an application-assigned Id instead of one generated by
 * NHibernate, so the Id must be set before the entity is saved.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model.Maintenance;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class KartMaintenanceSettingsOverride : IAutoMappingOverride<KartMaintenanceSettings>
    {
        public void Override(AutoMapping<KartMaintenanceSettings> mapping)
        {
            ((ClassMap<KartMaintenanceSettings>)mapping)
                .Id(x => x.Id)
                .GeneratedBy.Assigned();
        }
    }
}
