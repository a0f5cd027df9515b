/*
 * Returns one race class by id, converted with ToRaceClassInfo inside a transaction on a read-only
 * session. A separate lookup decides whether the class is a kart class. The last conversion flag
 * is true only when the class is not owner-driver and the timing settings enable the transponder
 * map. An unknown id throws ArgumentException before the commit, so the using block disposes the
 * transaction without committing it. GetRaceClass supplies the command name.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using ObriNo.Core.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Command
{
    public class GetRaceClass : CommandBase<GetRaceClassArgs, GetRaceClassArgs.Response, GetRaceClassImpl>
    {
        public override string Name => GetRaceClassArgs.Command;
   }


    public class GetRaceClassImpl : CommandImplBase<GetRaceClassArgs, GetRaceClassArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;
        private readonly ITimingSettings _timingSettings;

        public GetRaceClassImpl(IReadOnlySession nhSession, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _timingSettings = timingSettings;
        }

        public override GetRaceClassArgs.Response Execute(GetRaceClassArgs args)
        {
            using (var tx = _nhSession.BeginTransaction())
            {
                var raceClass = _nhSession.Get<RaceManagement.Core.Model.RaceClass>(args.RaceClassId);
                if (raceClass == null)
                {
                    throw new ArgumentException($"RaceClass {args.RaceClassId} not found");
                }

                var isKartClass = _nhSession.IsKartClass(raceClass.Id);
                // Example: with an owner-driver class, the flag is false even if UseTransponderMap
                // is on.
                var raceClassInfo = raceClass.ToRaceClassInfo(null, isKartClass, raceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap);

                // Commit runs only on the success path, before the response is built.
                tx.Commit();

                return Success(new GetRaceClassArgs.Response
                {
                    RaceClass = raceClassInfo
                });
            }
        }

        /// <summary>
        /// Only the session is disposed here; the timing settings are not.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
