using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class SessionEventOverride : IAutoMappingOverride<SessionEvent>
    {
        public void Override(AutoMapping<SessionEvent> mapping)
        {
            // This creates a foreign key that is not a primary key. Don't cascade this delete - it'll result in duplicate key errors.
            mapping.References(x => x.Session).Cascade.None().Index("idx_sessionevent_sessionid");
        }
    }
}
