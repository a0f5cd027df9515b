/*
 * Keeps eight Loop properties out of the mapping, so automapping creates no columns for them and
 * NHibernate never saves or loads their values; Loop rows hold only the remaining properties.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class LoopOverride : IAutoMappingOverride<Loop>
    {
        public void Override(AutoMapping<Loop> mapping)
        {
            mapping.IgnoreProperty(x => x.IsSector);
            mapping.IgnoreProperty(x => x.IsStart);
            mapping.IgnoreProperty(x => x.IsFinish);
            mapping.IgnoreProperty(x => x.IsPitIn);
            mapping.IgnoreProperty(x => x.IsPitOut);
            mapping.IgnoreProperty(x => x.IsPit);
            mapping.IgnoreProperty(x => x.IsAssignmentOnly);
            mapping.IgnoreProperty(x => x.Code);
        }
    }
}
