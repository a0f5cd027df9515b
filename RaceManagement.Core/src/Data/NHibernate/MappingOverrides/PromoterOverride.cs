    /*
     * Maps Promoter's three child collections as promoter-owned bags and keeps its ImportResources
     * string list in the Promoter table via a custom user type.
     */
    using FluentNHibernate;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class PromoterOverride : IAutoMappingOverride<Promoter>
    {
        public void Override(AutoMapping<Promoter> mapping)
        {
            // Read through the property, written through the underscore field; AllDeleteOrphan
            // saves and deletes children with the promoter and deletes any child removed from the
            // bag.
            mapping.HasMany(x => x.OfficialRoles).AsBag().Access.ReadOnlyPropertyThroughCamelCaseField(Prefix.Underscore).Cascade.AllDeleteOrphan();
            mapping.HasMany(x => x.Officials).AsBag().Access.ReadOnlyPropertyThroughCamelCaseField(Prefix.Underscore).Cascade.AllDeleteOrphan();
            mapping.HasMany(x => x.DefaultOfficials).AsBag().Access.ReadOnlyPropertyThroughCamelCaseField(Prefix.Underscore).Cascade.AllDeleteOrphan();

            // manually map the string list
            mapping.Map(x => x.ImportResources).CustomType<Core.NHibernateTypes.ListToColumnUserType<string>>();
        }
    }
}
