/*
 * Maps merge results with lazily loaded session results that they own, and excludes seven
 * properties from the schema.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class MergeResultOverride : IAutoMappingOverride<MergeResult>
    {
        public void Override(AutoMapping<MergeResult> mapping)
        {
            // Removing a session result from the bag deletes its row on flush.
            mapping.HasMany(x => x.SessionResults).AsBag().LazyLoad().Cascade.AllDeleteOrphan();
            // This and the following ignored properties have no columns, so they are not loaded
            // from storage.
            mapping.IgnoreProperty(x => x.EventCompetitorId);
            mapping.IgnoreProperty(x => x.BestPosition);
            mapping.IgnoreProperty(x => x.IsMember);
            mapping.IgnoreProperty(x => x.BestLapTime);
            mapping.IgnoreProperty(x => x.LastSession);
            mapping.IgnoreProperty(x => x.HeatPoints);
            mapping.IgnoreProperty(x => x.ChampPoints);
        }
    }
}
