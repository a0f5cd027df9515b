/*
 * Loads one championship through a read-only session and returns it as a championship info,
 * throwing when the id is unknown.
 */
using System;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command
{
    public class GetChampionshipImpl : CommandImplBase<GetChampionshipArgs, GetChampionshipArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public GetChampionshipImpl(IReadOnlySession nhSession, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
        }

        public override GetChampionshipArgs.Response Execute(GetChampionshipArgs args)
        {
            var champ = _nhSession.Get<Championship>(args.ChampionshipId);
            if (champ == null){ throw new Exception($"Championship {args.ChampionshipId} not found");}
            // Kart status is looked up from the race class id. The second flag is set only when
            // the class is not owner-driver and the timing settings enable the transponder map.
            var isKart = _nhSession.IsKartClass(champ.RaceClass.Id);
            return Success(new GetChampionshipArgs.Response()
            {
                Championship = champ.ToChampionshipInfo(isKart, champ.RaceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap),
            });
        }

        public override void Dispose()
        {
            // The read-only session belongs to this command and is disposed before the base class.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
