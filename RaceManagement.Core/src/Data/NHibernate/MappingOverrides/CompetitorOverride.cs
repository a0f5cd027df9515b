/*
 * Maps a competitor's links to its race class and championship, neither of which is cascaded.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class CompetitorOverride : IAutoMappingOverride<Competitor>
    {
        public void Override(AutoMapping<Competitor> mapping)
        {
            // Fetch.Join loads the race class in the same SQL query as the competitor.
            mapping.References(x => x.RaceClass).Cascade.None().Fetch.Join();
            // Names the database index created on the championship foreign key column.
            mapping.References(x => x.Championship).Cascade.None().Index("idx_competitor_championshipid");
        }
    }
}
