/*
 * Persists a competitor's championship scores: the score rows, the competitor link and the
 * eligible bonus rounds. Every aggregate or lookup property is excluded from the schema.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class CompetitorChampScoresOverride : IAutoMappingOverride<CompetitorChampScores>
    {
        public void Override(AutoMapping<CompetitorChampScores> mapping)
        {
            // Score rows belong to this object: removing one from the bag deletes it on flush.
            mapping.HasMany(x => x.Scores).AsBag().Not.KeyNullable().Cascade.AllDeleteOrphan();
            mapping.References(x => x.Competitor).Cascade.None();
            // Uses the not-nullable variant of the array column type, unlike the championship's
            // round arrays.
            mapping.Map(x => x.EligableBonusRounds).CustomType<NHibernateTypes.IntArrayToNotNullableColumnUserType>();
            // This and the following ignored properties get no column. Any value they hold after
            // loading comes from code, not the database.
            mapping.IgnoreProperty(x => x.TotalScore);
            mapping.IgnoreProperty(x => x.BestScore);
            mapping.IgnoreProperty(x => x.HeatScores);
            mapping.IgnoreProperty(x => x.PreFinalScores);
            mapping.IgnoreProperty(x => x.FinalScores);
            mapping.IgnoreProperty(x => x.CountableScores);
            mapping.IgnoreProperty(x => x.TotalBonusPoints);
            mapping.IgnoreProperty(x => x.BonusPoints);
            mapping.IgnoreProperty(x => x.Chassis);
            mapping.IgnoreProperty(x => x.Engine);
            mapping.IgnoreProperty(x => x.Team);
        }
    }
}
