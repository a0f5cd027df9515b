/*
 * Maps Kart with a dated transponder history and an eagerly loaded class, and leaves three
 * properties unpersisted.
 */
using System;
using FluentNHibernate;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class KartOverride : IAutoMappingOverride<Kart>
    {
        public void Override(AutoMapping<Kart> mapping)
        {
            mapping.IgnoreProperty(x => x.TransponderNumber);
            mapping.IgnoreProperty(x => x.NumberBgColour);
            mapping.IgnoreProperty(x => x.NumberFgColour);

            // Each row of KartTransponderLog pairs a ChangeDate key with an integer
            // TransponderNumber. Because the date is the map key, two changes with the same
            // timestamp cannot both be kept.
            mapping.HasManyToMany(x => x.TransponderLog)
                .AsMap<DateTime>(idx => idx.Column("ChangeDate"),
                                 elem =>
                                     {
                                        elem.Column("TransponderNumber");
                                        elem.Type<int>();
                                     })
                .Table("KartTransponderLog");

            // The class is joined into the kart query and is never proxied, so it is already
            // loaded whenever the kart is.
            mapping.References(k => k.Class)
                .Cascade.None()
                .Fetch.Join()
                .LazyLoad(Laziness.False);
        }
    }
}
