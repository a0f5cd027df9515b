/*
 * Loads an EventOfficial's Official and Role eagerly, so both arrive with it instead of as lazy
 * proxies and stay usable after the session closes.
 */
using FluentNHibernate;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class EventOfficialOverride : IAutoMappingOverride<EventOfficial>
    {
        public void Override(AutoMapping<EventOfficial> mapping)
        {
            mapping.References(eo => eo.Official).Not.LazyLoad();
            mapping.References(eo => eo.Role).Not.LazyLoad();

        }
    }
}
