/*
 * Maps a driver notification's session link, with no cascade and a named index.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class DriverNotificationOverride : IAutoMappingOverride<DriverNotification>
    {
        public void Override(AutoMapping<DriverNotification> mapping)
        {
            // Indexing the session column supports lookups of notifications by session.
            mapping.References(x => x.Session).Cascade.None().Index("idx_DriverNotification_Session");
        }
    }
}
