/*
 * Uses the kart number itself as the transponder map's identifier.
 */
using FluentNHibernate.Automapping;
using FluentNHibernate.Automapping.Alterations;
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Data.NHibernate.MappingOverrides
{
    public class TransponderMapOverride : IAutoMappingOverride<TransponderMap>
    {
        public void Override(AutoMapping<TransponderMap> mapping)
        {
            // Assigned means NHibernate never generates the id, so KartNumber must be set before
            // saving.
            mapping.Id(x => x.KartNumber).GeneratedBy.Assigned();
        }
    }
}
