/*
 * Adjusts the automapped persistence of ConfirmedResult. Its session and race competitor links are
 * stored as foreign keys with no cascading, two flags go through backing fields, and a long list
 * of properties is kept out of the table. The automapper calls Override while building the
 * configuration, so these rules hold for every load and save of a confirmed result.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class ConfirmedResultOverride : IAutoMappingOverride<ConfirmedResult>
    {
        public void Override(AutoMapping<ConfirmedResult> mapping)
        {
            // Saving or deleting a result never saves or deletes its session. The named index is
            // created on the foreign key column when the schema is generated.
            mapping.References(x => x.Session)
                .Cascade.None()
                .Index("idx_ConfirmedResult_Session");

            // The race competitor is loaded in the same query by an outer join, so reading a
            // result does not need a second select for it.
            mapping.References(x => x.RaceCompetitor)
                .Cascade.None().Fetch.Join();

            // NHibernate reads and writes the _starter field directly rather than calling the
            // property accessors. Finisher below works the same way.
            mapping.Map(x => x.Starter)
                .Access.CamelCaseField(Prefix.Underscore);
            mapping.Map(x => x.Finisher)
                .Access.CamelCaseField(Prefix.Underscore);
            // This property takes the SecondBestLapTime column name, so the SecondBestLapTime
            // property must stay ignored below; otherwise two properties would map to one column.
            mapping.Map(x => x.TrueSecondBestLapTime)
                .Column("SecondBestLapTime");

            // None of the ignored properties gets a column, so none of them is saved or loaded.
            mapping.IgnoreProperty(x => x.CompetitorId);
            mapping.IgnoreProperty(x => x.EventCompetitorId);
            mapping.IgnoreProperty(x => x.RaceCompetitorId);
            mapping.IgnoreProperty(x => x.FormattedPosition);
            mapping.IgnoreProperty(x => x.FormattedPositionString);
            mapping.IgnoreProperty(x => x.IsAdjusted);
            mapping.IgnoreProperty(x => x.IsClassified);
            mapping.IgnoreProperty(x => x.Laps);
            mapping.IgnoreProperty(x => x.RaceTime);
            mapping.IgnoreProperty(x => x.BestLapTime);
            mapping.IgnoreProperty(x => x.SecondBestLapTime);
            mapping.IgnoreProperty(x => x.ChampPoints);
            mapping.IgnoreProperty(x => x.HeatPoints);
            mapping.IgnoreProperty(x => x.ClassCode);
            mapping.IgnoreProperty(x => x.RaceClassId);
            mapping.IgnoreProperty(x => x.SubClass);
            mapping.IgnoreProperty(x => x.SubClassExcNovice);
            mapping.IgnoreProperty(x => x.PrintClassCode);
            mapping.IgnoreProperty(x => x.Number);
            mapping.IgnoreProperty(x => x.Name);
            mapping.IgnoreProperty(x => x.GridPosition);
            mapping.IgnoreProperty(x => x.EventName);
            mapping.IgnoreProperty(x => x.SessionName);
            mapping.IgnoreProperty(x => x.ShouldShow);
            mapping.IgnoreProperty(x => x.MustCountHeatPoints);
            mapping.IgnoreProperty(x => x.MustCountChampPoints);
            mapping.IgnoreProperty(x => x.TrueStarter);
            mapping.IgnoreProperty(x => x.TrueFinisher);
            mapping.IgnoreProperty(x => x.IsLapRecord);
            mapping.IgnoreProperty(x => x.NumberBgColour);
            mapping.IgnoreProperty(x => x.NumberFgColour);
            mapping.IgnoreProperty(x => x.IsMember);
            mapping.IgnoreProperty(x => x.IsExcludedFromMeeting);
            mapping.IgnoreProperty(x => x.Group);
            mapping.IgnoreProperty(x => x.TeamDriver);
            mapping.IgnoreProperty(x => x.PlacePenalties);
            mapping.IgnoreProperty(x => x.OriginalPosition);
            mapping.IgnoreProperty(x => x.AdjustedLapsValue);
            mapping.IgnoreProperty(x => x.ResultsNickname);
        }
    }
}
