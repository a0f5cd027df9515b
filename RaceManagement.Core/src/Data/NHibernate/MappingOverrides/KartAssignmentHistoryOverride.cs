/*
 * Maps the four references of a kart assignment history entry. None of them cascades, so writing
 * history never saves or deletes the referenced rows.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class KartAssignmentHistoryOverride : IAutoMappingOverride<KartAssignmentHistory>
    {
        public void Override(AutoMapping<KartAssignmentHistory> mapping)
        {
            // The referenced session, competitor and karts must already be persisted before this
            // entry is saved.
            mapping.References(x => x.Session).Cascade.None();
            mapping.References(x => x.RaceCompetitor).Cascade.None();
            mapping.References(x => x.OldKart).Cascade.None();
            mapping.References(x => x.NewKart).Cascade.None();
        }
    }
}
