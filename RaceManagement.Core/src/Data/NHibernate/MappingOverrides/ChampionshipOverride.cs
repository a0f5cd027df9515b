/*
 * Adjusts the automapped persistence of a championship. Its competitor collection is saved and
 * deleted along with it. Four array-like properties are each stored in a single column through
 * custom user types.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class ChampionshipOverride : IAutoMappingOverride<Championship>
    {
        public void Override(AutoMapping<Championship> mapping)
        {
            // Inverse hands ownership of the foreign key to the competitor side, so a competitor
            // only gets linked once its own Championship reference is set. Cascade.All saves and
            // deletes competitors with the championship, but unlike AllDeleteOrphan it does not
            // delete one that is merely removed from the bag.
            mapping.HasMany(x => x.Competitors).AsBag().Not.KeyNullable().Inverse().Cascade.All();
            // A custom type packs the int array into one column instead of a child table. The same
            // applies to the next two lines.
            mapping.Map(x => x.MustCountRounds).CustomType<NHibernateTypes.IntArrayToColumnUserType>();
            mapping.Map(x => x.AbandonedRounds).CustomType<NHibernateTypes.IntArrayToColumnUserType>();
            mapping.Map(x => x.MandatoryRounds).CustomType<NHibernateTypes.IntArrayToColumnUserType>();
            mapping.Map(x => x.BonusPoints).CustomType<NHibernateTypes.ChampBonusPointsUserType>();
        }
    }
}
