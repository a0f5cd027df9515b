/*
 * Excludes one property of a merge session result from persistence.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class MergeSessionResultOverride : IAutoMappingOverride<MergeSessionResult>
    {
        public void Override(AutoMapping<MergeSessionResult> mapping)
        {
            // BestPosition has no column.
            mapping.IgnoreProperty(x => x.BestPosition);
        }
    }
}
