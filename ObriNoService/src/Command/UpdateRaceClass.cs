/*
 * Overwrites the editable settings of an existing race class from the request, rebuilds its
 * sub-classes, and publishes the result as a RaceClassUpdated notification. Execute does all
 * writes in one transaction and works out, before committing, whether the class is a kart class
 * through an NhSessionWrapper around the same session. After the commit it builds the
 * RaceClassInfo from that flag and the timing settings, then sends it outside the transaction.
 */
namespace ObriNoService.Command
{
    using System.Linq;
    using Contracts.Command;
    using Extensions;
    using Castle.Core;
    using NHibernate;
    using ObriNo.Core;
    using ObriNo.Core.Extensions;
    using RaceManagement.Core.Extensions;
    using RaceManagement.Timing.Engine.Model;

    public class UpdateRaceClass : CommandBase<UpdateRaceClassArgs, UpdateRaceClassArgs.Response, UpdateRaceClassImpl>
    {
        public override string Name => UpdateRaceClassArgs.Command;
    }

    public class UpdateRaceClassImpl : CommandImplBase<UpdateRaceClassArgs, UpdateRaceClassArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _timingSettings;

        public UpdateRaceClassImpl(ISession nhSession, IMessenger messenger, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingSettings = timingSettings;
        }

        public override UpdateRaceClassArgs.Response Execute(UpdateRaceClassArgs args)
        {
            Contracts.Dto.RaceClassInfo raceClassInfo;
            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var raceClass = _nhSession.Get<RaceManagement.Core.Model.RaceClass>(args.RaceClassId);

                if (raceClass == null)
                {
                    throw new System.Exception(string.Format("RaceClass {0} not found", args.RaceClassId));
                }

                raceClass.Code = args.Code;
                raceClass.Name = args.Name;
                raceClass.AllowPersonalTx = args.AllowPersonalTransponders;
                raceClass.AllowSubClassRecords = args.AllowSubClassLapRecords;
                raceClass.Archived = args.IsArchived;
                raceClass.IsChampionshipClass = args.IsChampClass;

                // msa class is no longer editable in this screen
                raceClass.IsMsaClass = false;

                // Sub-classes are rebuilt from the request on every update as new objects holding
                // only a code and colours. An empty list leaves the class with no sub-classes.
                raceClass.SubClasses = args.SubClasses.Select(sc =>
                    new RaceManagement.Core.Model.SubClass
                    {
                        Code = sc.Code,
                        NumberBgColour = sc.NumberBgColour,
                        NumberFgColour = sc.NumberFgColour,
                    }).ToArray();
                raceClass.TimingPrecision = args.Precision;
                raceClass.IsOwnerDriver = args.IsOwnerDriver;
                raceClass.NumberBgColour = args.NumberBgColour;
                raceClass.NumberFgColour = args.NumberFgColour;
                raceClass.NoviceNumberBgColour = args.NoviceNumberBgColour;
                raceClass.NoviceNumberFgColour = args.NoviceNumberFgColour;

                // A PenaltySchemeId of 0 or less keeps the current scheme rather than clearing it.
                // A positive id with no matching scheme sets it to null, since Get returns null.
                if (args.PenaltySchemeId > 0)
                {
                    var penaltyScheme = _nhSession.Get<RaceManagement.Core.Model.Penalties.PenaltyScheme>(args.PenaltySchemeId);
                    raceClass.PenaltyScheme = penaltyScheme;
                }

                // Computed while the transaction is still open, using the same NHibernate session
                // through the wrapper.
                var isKartClass = NHibernateExtensions.IsKartClass(new RaceManagement.Core.Data.NHibernate.NhSessionWrapper(_nhSession), raceClass.Id);
                transaction.Commit();
                // The third argument is true only when IsOwnerDriver.IsFalse() holds and the
                // timing settings enable UseTransponderMap; the first argument is passed as null.
                raceClassInfo = raceClass.ToRaceClassInfo(null, isKartClass, raceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap);
            }

            if (raceClassInfo != null)
            {
                _messenger.Send(new Contracts.Notification.RaceClassUpdated
                {
                    RaceClassId = args.RaceClassId,
                    NewRaceClassInfo = raceClassInfo
                });
            }

            return Success(new UpdateRaceClassArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
