/*
 * Stores RaceClass.SubClasses as a string column, reading and writing the _subClasses field
 * directly instead of going through the property accessors.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class RaceClassOverride : IAutoMappingOverride<RaceClass>
    {
        public void Override(AutoMapping<RaceClass> mapping)
        {
            mapping.Map(x => x.SubClasses)
                .Access.CamelCaseField(Prefix.Underscore)
                .CustomType(typeof(string));
        }
    }
}
