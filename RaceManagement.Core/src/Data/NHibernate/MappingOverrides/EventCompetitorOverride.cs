/*
 * Adjusts the automapped persistence of EventCompetitor. List-valued properties go through custom
 * user types, karts sit in a join table, and several derived properties are excluded. Updates
 * write only the columns that changed.
 */
using System;
using System.Linq;
using FluentNHibernate;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;
using RaceManagement.Core.NHibernateTypes;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class EventCompetitorOverride : IAutoMappingOverride<EventCompetitor>
    {
        public void Override(AutoMapping<EventCompetitor> mapping)
        {
            mapping.DynamicUpdate();
            // The competitor is fetched by outer join together with the event competitor, and it
            // is never saved or deleted through it.
            mapping.References(x => x.Competitor)
                .Cascade.None().Fetch.Join();
            // The list is mapped as a property through the custom user type rather than as a child
            // table.
            mapping.Map(x => x.Drivers)
                .CustomType<ListToColumnUserType<string>>();
            mapping.Map(x => x.AdditionalTransponders)
                .CustomType<ListToColumnUserType<AdditionalTransponder>>();
            // Kart links live in a join table, and because it is a set, a kart can be linked only
            // once.
            mapping.HasManyToMany(x => x.Karts)
                .AsSet()
                .Cascade.None();

            mapping.References(x => x.Group)
                .Cascade.None().Index("idx_eventcompetitor_groupid");

            mapping.Map(x => x.KartNumber)
                .Access.CamelCaseField(Prefix.Underscore);

            // HireTransponder takes the TransponderNumber column, which is why the
            // TransponderNumber property is ignored below.
            mapping.Map(x => x.HireTransponder)
                .Column("TransponderNumber");

            // DateTimeOffsetType is used so the offset is persisted along with the time.
            mapping.Map(x => x.BookingLastChange)
                .CustomType<DateTimeOffsetType>();

            mapping.IgnoreProperty(x => x.TransponderNumber);
            mapping.IgnoreProperty(x => x.RaceClass);
            mapping.IgnoreProperty(x => x.SubClass);
            mapping.IgnoreProperty(x => x.Number);
            mapping.IgnoreProperty(x => x.Name);
            mapping.IgnoreProperty(x => x.NumberAndName);
            mapping.IgnoreProperty(x => x.RaceClassCode);
            mapping.IgnoreProperty(x => x.CompetitorGroupCode);
            mapping.IgnoreProperty(x => x.CompetitorGroupName);
            mapping.IgnoreProperty(x => x.FormattedGroupAndClassCode);
        }
    }
}
