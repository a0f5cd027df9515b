/*
 * Maps a championship table that points at its championship without cascading to it, and owns its
 * score rows.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class ChampionshipTableOverride : IAutoMappingOverride<ChampionshipTable>
    {
        public void Override(AutoMapping<ChampionshipTable> mapping)
        {
            // With Cascade.None, saving or deleting a table never touches the referenced
            // championship.
            mapping.References(x => x.Championship).Cascade.None();
            // AllDeleteOrphan means removing a score from Scores deletes its row on flush.
            // Not.KeyNullable requires every score row to carry its table's key.
            mapping.HasMany(x => x.Scores).AsBag().Not.KeyNullable().Cascade.AllDeleteOrphan();
            mapping.IgnoreProperty(x => x.ScoresToShow);
        }
    }
}
