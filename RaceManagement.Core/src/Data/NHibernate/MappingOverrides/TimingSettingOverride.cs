/*
 * Keys timing settings by an enum value instead of a generated number.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class TimingSettingOverride : IAutoMappingOverride<TimingSetting>
    {
        public void Override(AutoMapping<TimingSetting> mapping)
        {
            // The identifier is a TimingSettingKey, converted for storage by GenericEnumMapper.
            mapping.Id(x => x.Id).CustomType<GenericEnumMapper<TimingSettingKey>>();
        }
    }
}
