/*
 * Leaves ExcludeFirstLapFromBestLaps and IsRace out of the SessionTypeBase automapping. Neither
 * gets a column, so NHibernate never loads or saves their values.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model.SessionTypes;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides {
    public class SessionTypeOverride : IAutoMappingOverride<SessionTypeBase> {

        public void Override( AutoMapping<SessionTypeBase> mapping ) {
            mapping.IgnoreProperty( x => x.ExcludeFirstLapFromBestLaps );
            mapping.IgnoreProperty( x => x.IsRace );
        }
    }
}
