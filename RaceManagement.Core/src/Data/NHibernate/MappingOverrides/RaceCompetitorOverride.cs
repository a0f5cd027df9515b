/*
 * Adjusts the automapping of RaceCompetitor. It turns on dynamic updates and leaves a long list of
 * properties out of the table. It maps EventCompetitor and Session as non-cascading references
 * with named indexes, and Karts as a non-cascading many-to-many set. Karts and KartNumber are read
 * through underscore-prefixed backing fields. The Drivers and QualificationBreakdown lists are
 * each stored in a single column.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.NHibernateTypes;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides {
    public class RaceCompetitorOverride : IAutoMappingOverride<RaceCompetitor> {
        public void Override( AutoMapping<RaceCompetitor> mapping ) {
            // With dynamic update, each UPDATE statement writes only the columns whose values
            // changed since load.
            mapping.DynamicUpdate();

            // Ignored members get no column, so NHibernate never loads or saves their values.
            mapping.IgnoreProperty( x => x.NumberAndName );
            mapping.IgnoreProperty( x => x.CompetitorNumber );
            mapping.IgnoreProperty( x => x.IsKartCompetitor );
            mapping.IgnoreProperty( x => x.TransponderNumber );
            mapping.IgnoreProperty( x => x.EventCompetitorId );
            mapping.IgnoreProperty( x => x.IsKartCompetitor );
            mapping.IgnoreProperty( x => x.RaceClassId );
            mapping.IgnoreProperty( x => x.RaceClassCode );
            mapping.IgnoreProperty( x => x.RaceClassName );
            mapping.IgnoreProperty( x => x.SubClass );
            mapping.IgnoreProperty( x => x.TimingPrecision );
            mapping.IgnoreProperty( x => x.SubClassExcNovice );
            mapping.IgnoreProperty( x => x.IsMember );
            mapping.IgnoreProperty( x => x.IsNovice );
            mapping.IgnoreProperty( x => x.CompetitorName );
            mapping.IgnoreProperty( x => x.IsRacing );
            mapping.IgnoreProperty( x => x.IsKart );
            mapping.IgnoreProperty( x => x.ExcludedFromMeeting );
            mapping.IgnoreProperty( x => x.ExclusionMessage );
            mapping.IgnoreProperty( x => x.WhenExcluded );
            mapping.IgnoreProperty( x => x.Group );
            mapping.IgnoreProperty( x => x.GroupName );
            mapping.IgnoreProperty( x => x.IsOwnerDriver );
            mapping.IgnoreProperty( x => x.IneligibleForChampPoints );
            mapping.IgnoreProperty( x => x.IneligibleForHeatPoints );
            mapping.IgnoreProperty( x => x.ResultsNickname );
            mapping.IgnoreProperty( x => x.SortOrder );
            mapping.IgnoreProperty( x => x.Bounty );

            // Join fetching loads the event competitor in the same query. Cascade none means
            // saving or deleting a competitor leaves the referenced row untouched.
            mapping.References( x => x.EventCompetitor ).Cascade.None().Fetch.Join().Index( "idx_racecompetitor_eventcompetitorid" );
            mapping.References( x => x.Session ).Cascade.None().Index( "idx_racecompetitor_sessionid" );

            // As a set, the link holds each kart at most once. NHibernate reads and writes the
            // _karts field rather than the property.
            mapping.HasManyToMany( x => x.Karts ).AsSet().Cascade.None().Access.CamelCaseField( FluentNHibernate.Mapping.Prefix.Underscore );

            // Field access lets NHibernate set _kartNumber without running the property's setter.
            mapping.Map( x => x.KartNumber ).Access.CamelCaseField( FluentNHibernate.Mapping.Prefix.Underscore );

            // ListToColumnUserType packs the whole string list into one column instead of a child
            // table.
            mapping.Map( x => x.Drivers ).CustomType<ListToColumnUserType<String>>();
            mapping.Map( x => x.QualificationBreakdown ).CustomType<ListToColumnUserType<String>>();
        }
    }
}
