/*
 * Configures how a merge is stored: owned results, shared links to events, groups and qualifying
 * items, owned point schemes, and a class filter kept as JSON text. A nested serializer turns the
 * filter list into a JSON array string and back. It falls back to an empty list for text that is
 * not a JSON array.
 */
using System;
using System.Collections.Generic;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using Newtonsoft.Json;
using RaceManagement.Core.Model;
using RaceManagement.Core.NHibernateTypes;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class MergeOverride : IAutoMappingOverride<Merge>
    {
        public void Override(AutoMapping<Merge> mapping)
        {
            // Results are owned and loaded lazily, so removing one from the bag deletes it.
            mapping.HasMany(x => x.Results).AsBag().LazyLoad().Cascade.AllDeleteOrphan();
            // The link rows are written, but the events themselves are never saved or deleted
            // through a merge.
            mapping.HasManyToMany(x => x.Events).AsSet().Cascade.None();
            mapping.IgnoreProperty(x => x.HeatPoints);
            mapping.IgnoreProperty(x => x.ChampPoints);
            mapping.IgnoreProperty(x => x.MaxPrecision);
            mapping.HasManyToMany(x => x.Groups).AsSet().Cascade.None();
            // Unlike the other many-to-many sets, point schemes cascade with orphan deletion, so
            // dropping one from the bag deletes that scheme.
            mapping.HasManyToMany(x => x.PointSchemes).AsBag().Cascade.AllDeleteOrphan();
            // Uses an explicitly named join table, linking the parent merge to qualifying
            // sessions.
            mapping.HasManyToMany(x => x.QualifyingSessions)
                .AsSet()
                .LazyLoad()
                .Cascade.None()
                .Table("MergeQualifyingSessions")
                .ParentKeyColumn("ParentMergeId")
                .ChildKeyColumn("QualifyingSessionId");
            // No table name is given here, so the join table keeps the automapped default name,
            // while the key column names are explicit.
            mapping.HasManyToMany(x => x.QualifyingMerges)
                .AsSet()
                .LazyLoad()
                .Cascade.None()
                .ParentKeyColumn("ParentMergeId")
                .ChildKeyColumn("QualifyingMergeId");
            // Stores the int list as a single string column, serialized by the nested
            // ListJsonSerializer.
            mapping.Map(x => x.ClassFilter).CustomType<StringListToColumnUserType<int, ListJsonSerializer>>();
            mapping.IgnoreProperty(x => x.LastSessionStartTime);
        }

        /// <summary>
        /// For example, [3, 7] is written as "[3,7]" and read back as a two-item list.
        /// </summary>
        class ListJsonSerializer : IItemSerializer<int>
        {
            public string Serialize(IList<int> items)
            {
                return JsonConvert.SerializeObject(items);
            }

            public IList<int> Deserialize(string json)
            {
                // Only text starting with '[' is parsed. Anything else, or text that fails to
                // parse, yields an empty list rather than an exception.
                if (json.StartsWith("["))
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<List<int>>(json);
                    }
                    catch (Exception)
                    {
                        // Not valid JSON; fall through to an empty list
                    }
                }

                return new List<int>();
            }
        }
    }
}
