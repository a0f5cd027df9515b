/*
 * Stores a championship score under a different column name and leaves one property unpersisted.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class ChampionshipScoreOverride : IAutoMappingOverride<ChampionshipScore>
    {
        public void Override(AutoMapping<ChampionshipScore> mapping)
        {
            // The TrueScore property is read from and written to the column named "Score".
            mapping.Map(x => x.TrueScore, "Score");
            // MustCountScore has no column, so it must be rebuilt after loading.
            mapping.IgnoreProperty(x => x.MustCountScore);
        }
    }
}
