/*
 * Makes TrackRecords and FlagPoints lazily loaded, track-owned collections: they load on first
 * access, and are saved and deleted with the track, including items removed from them.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class TrackOverride : IAutoMappingOverride<Track>
    {
        public void Override(AutoMapping<Track> mapping)
        {
            mapping.HasMany(x => x.TrackRecords)
                   .Access.ReadOnlyPropertyThroughCamelCaseField(Prefix.Underscore)
                   .LazyLoad()
                   .Cascade.AllDeleteOrphan();

            // Unlike TrackRecords, both reads and writes go through the underscore-prefixed field.
            mapping.HasMany(x => x.FlagPoints)
                   .Access.CamelCaseField(Prefix.Underscore)
                   .LazyLoad()
                   .Cascade.AllDeleteOrphan();
        }
    }
}
