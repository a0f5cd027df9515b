/*
 * Keeps three session-related properties of an event competitor booking out of the mapping.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class EventCompetitorBookingOverride : IAutoMappingOverride<EventCompetitorBooking>
    {
        public void Override(AutoMapping<EventCompetitorBooking> mapping)
        {
            // This and the next two properties get no columns, so none of them is stored.
            mapping.IgnoreProperty(x => x.NextSession);
            mapping.IgnoreProperty(x => x.NumberOfSessionBooked);
            mapping.IgnoreProperty(x => x.NumberOfSessionRemaining);
        }
    }
}
