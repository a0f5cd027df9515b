using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using FluentNHibernate.Mapping;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using RaceManagement.Core.NHibernateTypes;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    /// <summary>
    /// Adjusts the automapped Session: values worked out from other data get no columns, the
    /// passings are a lazy collection of the session (NHibernateExtensions.LoadSessionPassings
    /// fills them with one query where it is called), aux inputs are loaded by their own query,
    /// and the lists kept as text are stored in one column each.
    /// </summary>
    public class SessionOverride : IAutoMappingOverride<Session>
    {
        public void Override(AutoMapping<Session> mapping)
        {
            // The qualifying groups are kept as comma separated text in _mergeQualifyingGroups.
            mapping.Map(x => x.MergeQualifyingGroups)
                .Access.CamelCaseField(Prefix.Underscore)
                .CustomType(typeof(string));
            mapping.Map(x => x.GridClassOrder)
                .CustomType<ListToColumnUserType<string>>();
            mapping.Map(x => x.SportingComment)
                .CustomType<ListToColumnUserType<InvestigatoryComment>>();
            mapping.Map(x => x.TechnicalComment)
                .CustomType<ListToColumnUserType<InvestigatoryComment>>();
            // Entries, results, points schemes, penalties and kart history belong to the session and
            // are saved with it.
            mapping.HasMany(x => x.RaceCompetitors)
                .Cascade.AllDeleteOrphan();
            // The result list holds null slots for empty positions, so each result writes its own
            // session key rather than the list. It is read back in position order, the order its
            // hash was taken in.
            mapping.HasMany(x => x.ConfirmedResults)
                .Inverse()
                .OrderBy("Position")
                .Cascade.AllDeleteOrphan();
            mapping.HasMany(x => x.PointSchemes)
                .Cascade.AllDeleteOrphan();
            mapping.HasMany(x => x.Penalties)
                .Access.CamelCaseField(Prefix.Underscore)
                .Cascade.AllDeleteOrphan();
            mapping.HasMany(x => x.KartAssignmentHistory)
                .Access.CamelCaseField(Prefix.Underscore)
                .Cascade.AllDeleteOrphan();
            // Groups are shared with the event and other sessions; qualifying sessions and merges
            // are other rows of their own tables, so all three are link tables.
            mapping.HasManyToMany(x => x.Groups)
                .Access.CamelCaseField(Prefix.Underscore)
                .Cascade.None();
            mapping.HasManyToMany(x => x.QualifyingSessions)
                .Table("SessionQualifyingSessions")
                .ParentKeyColumn("ParentSessionId")
                .ChildKeyColumn("QualifyingSessionId")
                .Cascade.None();
            mapping.HasManyToMany(x => x.QualifyingMerges)
                .Table("SessionQualifyingMerges")
                .ParentKeyColumn("ParentSessionId")
                .ChildKeyColumn("QualifyingMergeId")
                .Cascade.None();
            // The passings are the Passing rows of the session; each passing writes its own
            // session key. Loaded when first read, so a session loaded any way has its laps.
            mapping.Component(x => x.PassingCollection, c =>
                c.HasMany(p => p.Passings)
                    .KeyColumn("SessionId")
                    .Inverse()
                    .Cascade.None());
            // The weather is a value kept in columns of the session row.
            mapping.Component(x => x.WeatherStatus, c =>
            {
                c.Map(w => w.Weather).Column("Weather");
                c.Map(w => w.Temperature).Column("Temperature");
                c.Map(w => w.TrackCondition).Column("TrackCondition");
            });
            // These properties are worked out from other values, so they get no columns.
            mapping.IgnoreProperty(x => x.FullName);
            mapping.IgnoreProperty(x => x.HeatPoints);
            mapping.IgnoreProperty(x => x.ChampPoints);
            mapping.IgnoreProperty(x => x.MinimumLaptime);
            mapping.IgnoreProperty(x => x.ChampionshipSessionTypeCode);
            mapping.IgnoreProperty(x => x.MaxInRace);
            mapping.IgnoreProperty(x => x.ActiveRaceCompetitors);
            mapping.IgnoreProperty(x => x.GridCompetitors);
            mapping.IgnoreProperty(x => x.GroupCount);
            mapping.IgnoreProperty(x => x.GroupCodes);
            mapping.IgnoreProperty(x => x.CompetitorCount);
            mapping.IgnoreProperty(x => x.AuxInputs);
            mapping.IgnoreProperty(x => x.ExcludeFirstLapFromBestLaps);
            mapping.IgnoreProperty(x => x.MaxPrecision);
            mapping.IgnoreProperty(x => x.HasUnassignedCompetitors);
            mapping.IgnoreProperty(x => x.PrimaryTimingSource);
            mapping.IgnoreProperty(x => x.BestLaptime);
        }
    }
}
