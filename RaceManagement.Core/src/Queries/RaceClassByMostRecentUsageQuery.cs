/*
 * Lists non-archived race classes, most recently used first. A class's last use is the latest date
 * of any event linked through ChampionshipToEvent to a championship of that class.
 */
using NHibernate;
using RaceManagement.Core.Model;
using System.Collections.Generic;

namespace RaceManagement.Core.Queries
{
    public class RaceClassByMostRecentUsageQuery
    {
        private readonly ISession _session;

        public RaceClassByMostRecentUsageQuery(ISession session)
        {
            this._session = session;
        }

        public IEnumerable<RaceClass> Get()
        {
            // The LastUsed column only drives the ordering. AddEntity maps the rc columns onto
            // RaceClass, and the extra column is not part of the entity.
            return _session
                .CreateSQLQuery(
                    "select rc.*, (select max(e.Date) from Event e join ChampionshipToEvent c2e on c2e.EventId = e.id join Championship c on c.id = c2e.ChampionshipId where c.RaceClassId = rc.id) as LastUsed from RaceClass rc where rc.Archived = 0 order by LastUsed desc")
                .AddEntity("rc", typeof(RaceClass))
                .List<RaceClass>();
        }
    }
}
