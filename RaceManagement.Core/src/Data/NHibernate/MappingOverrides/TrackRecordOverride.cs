/*
 * Keeps the Key property of a track record out of the mapping.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class TrackRecordOverride : IAutoMappingOverride<TrackRecord>
    {
        public void Override(AutoMapping<TrackRecord> mapping)
        {
            // Key has no column and is not stored.
            mapping.IgnoreProperty(x => x.Key);
        }
    }
}
