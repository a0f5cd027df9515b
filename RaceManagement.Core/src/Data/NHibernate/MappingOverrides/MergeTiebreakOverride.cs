using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    /// <summary>
    /// Stores a merge's three tie-break steps in columns of the Merge row: each step's rule and
    /// which session results it applies to.
    /// </summary>
    public class MergeTiebreakOverride : IAutoMappingOverride<Merge>
    {
        public void Override(AutoMapping<Merge> mapping)
        {
            mapping.Component(x => x.MergeTiebreak, c =>
            {
                c.References(t => t.Tiebreak).Column("MergeTiebreak1Id").Cascade.None();
                c.Map(t => t.ApplyTo).Column("MergeTiebreak1ApplyTo");
            });
            mapping.Component(x => x.MergeTiebreak2, c =>
            {
                c.References(t => t.Tiebreak).Column("MergeTiebreak2Id").Cascade.None();
                c.Map(t => t.ApplyTo).Column("MergeTiebreak2ApplyTo");
            });
            mapping.Component(x => x.MergeTiebreak3, c =>
            {
                c.References(t => t.Tiebreak).Column("MergeTiebreak3Id").Cascade.None();
                c.Map(t => t.ApplyTo).Column("MergeTiebreak3ApplyTo");
            });
        }
    }
}
