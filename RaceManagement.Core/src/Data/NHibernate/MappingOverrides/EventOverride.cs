/*
 * Maps the child collections of Event with different ownership. Sessions and breaks follow the
 * event's saves and deletes, merges are saved separately, and officials are filled through a
 * backing field.
 */
using System.Linq;
using FluentNHibernate;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;
using RaceManagement.Core.NHibernateTypes;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class EventOverride : IAutoMappingOverride<RaceManagement.Core.Model.Event>
    {
        public void Override(AutoMapping<RaceManagement.Core.Model.Event> mapping)
        {
            mapping.DynamicUpdate();

            mapping.HasManyToMany(x => x.Championships)
                .AsSet();

            mapping.IgnoreProperty(x => x.ResultsChampCode);
            mapping.IgnoreProperty(x => x.CompleteEventRequired);

            // Inverse means the session side writes the foreign key, so each session's own link to
            // its event must be set before saving.
            mapping.HasMany(x => x.Sessions)
                .AsBag()
                .Inverse()
                .Cascade.All();

            mapping.HasMany(x => x.Merges)
                .AsBag()
                .Inverse()
                .Cascade.None();

            // Removing a break from this collection deletes its row on flush.
            mapping.HasMany(x => x.Breaks)
                .AsBag()
                .Inverse()
                .Cascade.AllDeleteOrphan();

            // This collection is not inverse, so the event side writes the officials' foreign key.
            // NHibernate fills the _officials field because the property is read-only.
            mapping.HasMany(x => x.Officials)
                .AsBag()
                .Access.ReadOnlyPropertyThroughCamelCaseField(Prefix.Underscore)
                .Cascade.AllDeleteOrphan();
        }
    }
}
