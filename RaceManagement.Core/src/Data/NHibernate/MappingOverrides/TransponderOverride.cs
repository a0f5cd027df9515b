/*
 * Makes Transponder identifiers assigned rather than generated, so code must set Id before a new
 * transponder is saved.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides {
    public class TransponderOverride : IAutoMappingOverride<Transponder> {
        public void Override( AutoMapping<Transponder> mapping ) {
            mapping.Id( x => x.Id ).GeneratedBy.Assigned();
        }
    }
}
