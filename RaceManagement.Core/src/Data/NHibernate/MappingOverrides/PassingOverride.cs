/*
 * Maps Passing with partial updates, an indexed session link, a renamed timestamp column and a
 * computed display transponder. The flag and timestamp helper properties are left unpersisted.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class PassingOverride : IAutoMappingOverride<RaceManagement.Core.Model.Passing> 
    {
        public void Override(AutoMapping<RaceManagement.Core.Model.Passing> mapping)
        {
            mapping.DynamicUpdate();

            // Saving a passing never cascades to its session. The named index is created on the
            // foreign key column when the schema is generated.
            mapping.References(x => x.Session)
                .Cascade.None()
                .Index("idx_Passing_Session");

            // Aux inputs are not saved along with the passing and must be persisted on their own.
            mapping.HasMany(x => x.AuxInputs)
                .Cascade.None();
            
            mapping.Map(x => x.RawTimestamp)
                .Column("Timestamp");

            // This value is computed by the database on load and is never written. If the
            // passing's Transponder value is positive and matches a LongNumber in the Transponder
            // table, that row's Id is returned; otherwise COALESCE falls back to the raw value.
            // For example, a raw value of 0 fails the Transponder > 0 test, so the subquery yields
            // null and 0 is shown.
            mapping.Map(x => x.DisplayTransponder)
                .Formula("COALESCE((select txp.Id from Transponder txp where txp.LongNumber = Transponder and Transponder > 0), Transponder)");

            // None of these properties gets a column, so none of them is saved or loaded.
            mapping.IgnoreProperty(x => x.EventCompetitorId);
            mapping.IgnoreProperty(x => x.RaceCompetitorId);
            mapping.IgnoreProperty(x => x.CompetitorName);
            mapping.IgnoreProperty(x => x.CompetitorNumber);
            mapping.IgnoreProperty(x => x.PrimaryTimestamp);
            mapping.IgnoreProperty(x => x.FallbackTimestamp);
            mapping.IgnoreProperty(x => x.LowBattery);
            mapping.IgnoreProperty(x => x.IsResend);
            mapping.IgnoreProperty(x => x.IsUtc);
            mapping.IgnoreProperty(x => x.TimeSync);
            mapping.IgnoreProperty(x => x.IsYellowFlag);
            mapping.IgnoreProperty(x => x.LapTimeDisallowed);
            mapping.IgnoreProperty(x => x.PrimaryRawTimestamp);
            mapping.IgnoreProperty(x => x.PrimaryTimestamp);
            mapping.IgnoreProperty(x => x.FallbackRawTimestamp);
            mapping.IgnoreProperty(x => x.FallbackTimestamp);
            mapping.IgnoreProperty(x => x.IsTransponder);
            mapping.IgnoreProperty(x => x.IsAux);
        }
    }
}
