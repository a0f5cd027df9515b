/*
 * Indexes each of IncidentDecision's four foreign-key columns under a named index for lookups by
 * event, session, competitor or penalty.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Incidents;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class IncidentDecisionOverride : IAutoMappingOverride<IncidentDecision>
    {
        public void Override(AutoMapping<IncidentDecision> mapping)
        {
            // No cascade: saving or deleting a decision leaves these referenced rows untouched, so
            // they must be persisted on their own.
            mapping.References(x => x.Event).Index("idx_incidentdecision_event").Cascade.None();
            mapping.References(x => x.Session).Index("idx_incidentdecision_session").Cascade.None();
            mapping.References(x => x.RaceCompetitor).Index("idx_incidentdecision_racecompetitor").Cascade.None();
            mapping.References(x => x.Penalty).Index("idx_incidentdecision_penalty").Cascade.None();
        }
    }
}
