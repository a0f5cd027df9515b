/*
 * Lists race classes, most recently raced first, using raw SQL to get that order. Each class is
 * then mapped to a RaceClassInfo, with a per-class kart check and a transponder-map flag. Archived
 * classes are left out unless IncludeArchived is set, and the read-only session is disposed with
 * the command.
 */
using System.Collections.Generic;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command
{
    public class GetRaceClassesImpl : CommandImplBase<GetRaceClassesArgs, GetRaceClassesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public GetRaceClassesImpl(IReadOnlySession nhSession, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
        }

        public override GetRaceClassesArgs.Response Execute(GetRaceClassesArgs args)
        {
            var classes = new List<RaceClassInfo>();

            // Last day used is based on the events of championships linked to the class
            var q = "select rc.*, (select max(e.Date) from Event e join ChampionshipToEvent c2e on c2e.EventId = e.id join Championship c on c.id = c2e.ChampionshipId where c.RaceClassId = rc.id) as LastUsed from RaceClass rc ";
            
            if (!args.IncludeArchived) {
                // The trailing spaces keep the joined SQL valid, and this where clause must come
                // before the order by appended below.
                q += "where rc.Archived = 0 ";
            }
            var results =  _nhSession.CreateSQLQuery( q + "order by LastUsed desc")
                .AddEntity("rc", typeof(RaceClass))
                .List<RaceClass>();

            foreach (var raceClass in results)
            {
                // IsKartClass is called once per class, so N classes mean N further calls on the
                // session.
                var hasKart = _nhSession.IsKartClass(raceClass.Id);

                // The last flag is true only when the class is not owner-driver and
                // UseTransponderMap is on in the timing settings.
                classes.Add(raceClass.ToRaceClassInfo(null, hasKart, raceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap));
            }

            return Success(new GetRaceClassesArgs.Response
            {
                Classes = classes.ToArray()
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
